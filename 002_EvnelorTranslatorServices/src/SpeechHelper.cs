/*
 * Gives the language codes available for offline speech recognition and synthesis. A built-in
 * default list, which app settings can replace, is combined with the languages of the installed
 * recognizers and voices.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Speech.Recognition;
using System.Speech.Synthesis;

namespace Evnelor.Translator.Services
{
    internal static class SpeechHelper
    {
        private static readonly string[] DefaultRecognitionLangs;
        private static readonly string[] DefaultSynthesizerLangs;

        /// <summary>
        /// A non-blank app setting replaces the default list completely; it is split on commas and
        /// each entry is trimmed, so "en, de" gives ["en", "de"].
        /// </summary>
        static SpeechHelper()
        {
            DefaultRecognitionLangs = new[] { "en", "fr", "it", "de", "es", "zh", "ja", "pt" };
            DefaultSynthesizerLangs = new[] { "en", "fr", "it", "de", "es", "zh", "ja", "pl", "pt", "ru" };

            string str = ConfigurationManager.AppSettings["availableRecognitionLangs"];
            if (!String.IsNullOrWhiteSpace(str)) DefaultRecognitionLangs = str.Split(',').Select(s => s.Trim()).ToArray();

            str = ConfigurationManager.AppSettings["availableSynthesizerLangs"];
            if (!String.IsNullOrWhiteSpace(str)) DefaultSynthesizerLangs = str.Split(',').Select(s => s.Trim()).ToArray();
        }

        /// <summary>
        /// Defaults come first, then installed recognizer languages are appended in enumeration
        /// order, skipping duplicates. Any failure is swallowed, leaving at least the defaults.
        /// </summary>
        public static List<string> GetOfflineRecognitionLangs()
        {
            List<string> result = new List<string>();
            result.AddRange(DefaultRecognitionLangs);
            
            try
            {
                ReadOnlyCollection <RecognizerInfo> installedRecognizers = SpeechRecognitionEngine.InstalledRecognizers();
                if (installedRecognizers != null)
                {
                    foreach (RecognizerInfo info in installedRecognizers)
                    {
                        // Takes the part before any '-' of the two-letter code, so results match
                        // the short codes in the defaults.
                        var resLang = info.Culture.TwoLetterISOLanguageName.Split('-')[0];
                        if (!result.Contains(resLang)) result.Add(resLang);
                    }
                }
            }
            catch (Exception)
            {
            }
            
            return result;
        }

        /// <summary>
        /// Same merge as recognition, using installed synthesizer voices. The synthesizer is
        /// disposed after listing, and errors leave the default list.
        /// </summary>
        public static List<string> GetOfflineSynthesizerLangs()
        {
            List <string> result = new List<string>();
            result.AddRange(DefaultSynthesizerLangs);

            try
            {
                using SpeechSynthesizer s = new SpeechSynthesizer();
                ReadOnlyCollection<InstalledVoice> installedVoices = s.GetInstalledVoices();

                foreach (InstalledVoice voice in installedVoices)
                {
                    var synthLang = voice.VoiceInfo.Culture.TwoLetterISOLanguageName.Split('-')[0];
                    if (!result.Contains(synthLang)) result.Add(synthLang);
                }
            }
            catch (Exception)
            {
            }
                            
            return result;
        }
    }
}
