/*
 * Builds lists of two-letter language codes for offline speech recognition and synthesis. Each
 * list starts from a default set, which app settings can replace, and then gains any further
 * languages from the installed recognizers or voices, without duplicates.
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
    static class SpeechHelper
    {
        private static readonly string[] DefaultRecognitionLangs;
        private static readonly string[] DefaultSynthesizerLangs;

        /// <summary>
        /// A non-blank setting replaces its default list entirely. The value is split on commas and
        /// each item is trimmed, so "en, de ,fr" becomes ["en", "de", "fr"].
        /// </summary>
        static SpeechHelper()
        {
            DefaultRecognitionLangs = new string[] { "en", "fr", "it", "de", "es", "zh", "ja", "pt" };
            DefaultSynthesizerLangs = new string[] { "en", "fr", "it", "de", "es", "zh", "ja", "pl", "pt", "ru" };

            string s = ConfigurationManager.AppSettings["availableRecognitionLangs"];
            if (!string.IsNullOrWhiteSpace(s))
                DefaultRecognitionLangs = s.Split(',').Select(x => x.Trim()).ToArray();

            s = ConfigurationManager.AppSettings["availableSynthesizerLangs"];
            if (!string.IsNullOrWhiteSpace(s))
                DefaultSynthesizerLangs = s.Split(',').Select(x => x.Trim()).ToArray();
        }

        /// <summary>
        /// Defaults come first and installed languages follow, so the order is stable. If
        /// enumeration throws, the codes gathered so far are still returned.
        /// </summary>
        public static List<string> GetOfflineRecognitionLangs()
        {
            List<string> speechRecognitionDirections = new List<string>();
            speechRecognitionDirections.AddRange(DefaultRecognitionLangs);
            try
            {
                ReadOnlyCollection<RecognizerInfo> recInstDirs = SpeechRecognitionEngine.InstalledRecognizers();
                if (recInstDirs != null)
                {
                    foreach (var r in recInstDirs)
                    {
                        // Only the part before any hyphen is kept, and codes already in the list
                        // are skipped.
                        string[] culture = r.Culture.TwoLetterISOLanguageName.Split('-');
                        string cultureCode = culture[0];

                        if (!speechRecognitionDirections.Contains(cultureCode))
                            speechRecognitionDirections.Add(cultureCode);
                    }
                }
            }
            catch (Exception)
            {
            }
            return speechRecognitionDirections;
        }

        /// <summary>
        /// Same merge as for recognition, but over installed synthesizer voices. The synthesizer is
        /// disposed when the method exits.
        /// </summary>
        public static List<string> GetOfflineSynthesizerLangs()
        {
            List<string> speechSynthesizerDirections = new List<string>();
            speechSynthesizerDirections.AddRange(DefaultSynthesizerLangs);
            try
            {
                using SpeechSynthesizer synthesizer = new SpeechSynthesizer();
                // Get a collection of all installed voices in the synthesizer
                ReadOnlyCollection<InstalledVoice> voices = synthesizer.GetInstalledVoices();
                foreach (var v in voices)
                {
                    string[] culture = v.VoiceInfo.Culture.TwoLetterISOLanguageName.Split('-');
                    string cultureCode = culture[0];

                    if (!speechSynthesizerDirections.Contains(cultureCode))
                        speechSynthesizerDirections.Add(cultureCode);
                }
            }
            catch (Exception)
            {
            }

            return speechSynthesizerDirections;
        }
    }
}
