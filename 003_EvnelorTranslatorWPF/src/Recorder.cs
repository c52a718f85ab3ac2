using NAudio.Wave;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Records the default microphone into a WAV file (16 kHz mono, as speech recognition takes
    /// it). The file is complete once recording has stopped.
    /// </summary>
    public class Recorder
    {
        private readonly string _wavPath;
        private WaveInEvent _waveIn;

        public Recorder(string wavPath)
        {
            _wavPath = wavPath;
        }

        public void StartRecording()
        {
            _waveIn = new WaveInEvent { WaveFormat = new WaveFormat(16000, 1) };
            var writer = new WaveFileWriter(_wavPath, _waveIn.WaveFormat);
            _waveIn.DataAvailable += (s, e) => writer.Write(e.Buffer, 0, e.BytesRecorded);
            _waveIn.RecordingStopped += (s, e) =>
            {
                writer.Dispose();
                _waveIn.Dispose();
            };
            _waveIn.StartRecording();
        }

        public void StopRecording()
        {
            _waveIn?.StopRecording();
        }
    }
}
