using NAudio.Wave;

namespace Evnelor.Translator.WPF
{
    public static class SoundInfo
    {
        /// <summary>
        /// Playing time of a WAV file in milliseconds.
        /// </summary>
        public static double GetSoundLength(string wavPath)
        {
            using (var reader = new WaveFileReader(wavPath))
            {
                return reader.TotalTime.TotalMilliseconds;
            }
        }
    }
}
