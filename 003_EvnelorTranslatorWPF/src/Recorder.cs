using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Records the default microphone into a WAV file (16 kHz mono, as speech recognition takes
    /// it). The file is complete, header and all recorded data, when StopRecording returns.
    /// </summary>
    public class Recorder
    {
        private readonly string _wavPath;
        private WaveInEvent _waveIn;
        private ManualResetEvent _stopped;

        public Recorder(string wavPath)
        {
            _wavPath = wavPath;
        }

        public void StartRecording()
        {
            // Made on a pool thread, which has no synchronization context, so NAudio raises
            // RecordingStopped on its recording thread after the last DataAvailable instead of
            // posting it to the UI thread.
            _waveIn = Task.Run(() => new WaveInEvent { WaveFormat = new WaveFormat(16000, 1) }).Result;
            var writer = new WaveFileWriter(_wavPath, _waveIn.WaveFormat);
            var stopped = new ManualResetEvent(false);
            _waveIn.DataAvailable += (s, e) => writer.Write(e.Buffer, 0, e.BytesRecorded);
            _waveIn.RecordingStopped += (s, e) =>
            {
                writer.Dispose();
                _waveIn.Dispose();
                stopped.Set();
            };
            _waveIn.StartRecording();
            _stopped = stopped;
        }

        /// <summary>
        /// Waits for RecordingStopped, which closes the writer; a recording that never started has
        /// nothing to wait for.
        /// </summary>
        public void StopRecording()
        {
            _waveIn?.StopRecording();
            _stopped?.WaitOne();
        }
    }
}
