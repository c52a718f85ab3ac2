/*
 * Holds the parsed language-list and model-list replies and turns them into Language objects.
 * ConvertToLanguages walks each ResponseLanguage, reads its mode flags, takes a localized name
 * from application resources and a flag asset name from the entry assembly's first resource set.
 * When a LanguageModelsResponse is given, it attaches the newest DownloadItem per model type and
 * marks the ones found in the installed list. A language missing a required field stops the whole
 * conversion with a TranslateException, and the result is sorted by display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.Services
{
    public class GetLanguagesResponse
    {
        /// <summary>
        /// Each mode name must equal ResponseMode.Name exactly, with case, and the mode counts only
        /// when its Value is true.
        /// </summary>
        public const string TRANSLATE_KEY = "Translation";
        public const string SPEECH_SYNTHESIS_KEY = "Speech synthesis";
        public const string SPEECH_RECOGNITION_KEY = "Speech recognition";
        public const string IMAGE_RECOGNITION_KEY = "Image recognition";
        public const string IMAGE_OBJECT_RECOGNITION_KEY = "Image object recognition";
        public const string TRANSLATE_WEB_KEY = "Translate web site";
        public const string TRANSLATE_DOCUMENT_KEY = "Translation document";

        public string Err { get; set; }
        public ResponseLanguage[] Result { get; set; }

        public List<Language> ConvertToLanguages(LanguageModelsResponse lmr = null, IEnumerable<InstalledItem> installed = null)
        {
            // Flag lookups use the first name returned by GetManifestResourceNames, so the order
            // of embedded resources decides which set is read.
            var asm = Assembly.GetEntryAssembly();
            var resourceNames = asm.GetManifestResourceNames();
            using var set = new ResourceSet(asm.GetManifestResourceStream(resourceNames[0]));

            var languages = new List<Language>();
            // Result must be set before this call.
            foreach (var respLang in Result)
            {
                if (respLang.Full_Code != null &&
                    respLang.Code_Alpha_1 != null &&
                    respLang.EnglishName != null &&
                    respLang.FlagPath != null)
                {
                    // A flag is true when any non-null entry has that name and Value true; both
                    // conditions are tested together, so an earlier false entry of the same name
                    // does not hide a later true one.
                    var isOnlineTranslate = respLang.Modes != null && respLang.Modes.FirstOrDefault(d => d != null && d.Name == TRANSLATE_KEY && d.Value) != null;
                    var canProduceVoiceOnline = respLang.Modes != null && respLang.Modes.FirstOrDefault(d => d != null && d.Name == SPEECH_SYNTHESIS_KEY && d.Value) != null;
                    var canRecognizeSpeechOnline = respLang.Modes != null && respLang.Modes.FirstOrDefault(d => d != null && d.Name == SPEECH_RECOGNITION_KEY && d.Value) != null;
                    var canRecognizeImageOnline = respLang.Modes != null && respLang.Modes.FirstOrDefault(d => d != null && d.Name == IMAGE_RECOGNITION_KEY && d.Value) != null;
                    var canTranslateWeb = respLang.Modes != null && respLang.Modes.FirstOrDefault(d => d != null && d.Name == TRANSLATE_WEB_KEY && d.Value) != null;
					var canTranslateDocument = respLang.Modes != null && respLang.Modes.FirstOrDefault(d => d != null && d.Name == TRANSLATE_DOCUMENT_KEY && d.Value) != null;

                    // A resource keyed by Full_Code replaces EnglishName as the display name
                    // unless it is missing or blank.
                    var resName = Application.Current.Resources[respLang.Full_Code]?.ToString();
                    // The lookup ignores case; if no such image exists, the text before the first
                    // underscore is used instead, so "en_US" falls back to "en", without checking
                    // that asset.
                    var streamFlagPngExist = set.GetObject(respLang.FlagPath + ".png", true);
                    string flagPath = (streamFlagPngExist != null ? respLang.FlagPath : respLang.FlagPath?.Split('_')[0]);
                    var lang = new Language() 
                    {
                        Code = respLang.Full_Code,
                        TwoLetterCode = respLang.Code_Alpha_1,
                        Name = (!string.IsNullOrWhiteSpace(resName) ? resName : respLang.EnglishName),
                        AssetName = flagPath,
                        IsDesktopOnlineTranslate = isOnlineTranslate,
                        CanProduceVoiceOnline = canProduceVoiceOnline,
                        CanRecognizeImageOnline = canRecognizeImageOnline,
                        CanTranslateWeb = canTranslateWeb,
						CanTranslateDocument = canTranslateDocument,
						CanRecognizeSpeechOnline = canRecognizeSpeechOnline,
                    };
                    // Offline capabilities are set only when model data is passed; otherwise they
                    // keep the Language defaults.
                    if (lmr != null)
                    {
                        // Packages are matched to the language by Full_Code, and lmr.Result must
                        // be non-null.
                        var models = lmr.Result.Where(m => m.Full_Code == respLang.Full_Code);
                        foreach (var m in models)
                        {
                            ModelType type = 0;
                            // Packages whose simplified type name matches no ModelType are skipped
                            // without error.
                            if (Enum.TryParse(m.Type.SimplifyDownloadTypeName(), out type))
                            {
                                // Version.Parse and the long.Parse calls below throw on malformed
                                // text, which ends the whole conversion.
                                var di = new DownloadItem()
                                {
                                    Language = lang,
                                    Type = type,
                                    Version = Version.Parse(m.Version),
                                };
                                if (m.Model != null)
                                {
                                    // Sizes add up across Model and Update: a 100-byte model and a
                                    // 20-byte update raise Size by 120 over its initial value.
                                    di.Size += long.Parse(m.Model.Size);
                                    di.CompressedSize += long.Parse(m.Model.CompressedSize);
                                    di.ServerPath = m.Model.Url;
                                }
                                if (m.Update != null)
                                {
                                    di.Size += long.Parse(m.Update.Size);
                                    di.CompressedSize += long.Parse(m.Update.CompressedSize);
                                    di.UpdatePath = m.Update.Url;
                                }
                                // An item counts as installed only when two-letter code, type and
                                // exact version string all match one installed entry; another
                                // installed version leaves it uninstalled.
                                var ii = installed?.FirstOrDefault(x => x.LanguageCode == di.Language.TwoLetterCode && x.Type == di.Type && x.Version == di.Version.ToString());
                                if (ii != null)
                                {
                                    di.IsInstalled = true;
                                    di.LocalPath = ii.LocalPath;
                                }

                                // Only one item per ModelType is kept, replaced only by a strictly
                                // higher version: packages 1.0, 1.2, 1.1 leave 1.2, and an equal
                                // version keeps the first.
                                var same = lang.DownloadItems.FirstOrDefault(d => d.Type == type);
                                if (same == null)
                                    lang.DownloadItems.Add(di);
                                else if (same.Version < di.Version)
                                {
                                    lang.DownloadItems.Remove(same);
                                    lang.DownloadItems.Add(di);
                                }
                            }
                        }
                        // These flags depend only on such a model being offered, whether installed
                        // or not.
                        lang.CanRecognizeImageOffline = (lang.DownloadItems.FirstOrDefault(d => d.Type == ModelType.OcrModel) != null);
                        lang.CanTranslateOffline = (lang.DownloadItems.FirstOrDefault(d => d.Type == ModelType.OfflineModel) != null);
                    }
                    languages.Add(lang);
                }
                else
                {
                    var err = "API format was changed. Update application.";
                    throw new TranslateException(err);
                }
            }
            // Sorting uses culture-sensitive comparison under the current culture; Name is never
            // null here because it falls back to EnglishName, which was checked.
            languages.Sort((l1, l2) => l1.Name.CompareTo(l2.Name));
            return languages;
        }
    }

    public class ResponseLanguage
    {
        public string Full_Code { get; set; }
        public string Code_Alpha_1 { get; set; }
        public string EnglishName { get; set; }
        public string CodeName { get; set; }
        public string FlagPath { get; set; }
        public ResponseMode[] Modes { get; set; }
        public override string ToString()
        {
            return Code_Alpha_1 + " " + EnglishName + " " + FlagPath;
        }
    }

    public class ResponseMode
    {
        public string Name { get; set; }
        public bool Value { get; set; }
    }


    /// <summary>
    /// Model package list; ConvertToLanguages picks from Result the entries whose Full_Code matches
    /// each language.
    /// </summary>
    public class LanguageModelsResponse
    {
        public string Err { get; set; }
        public ResponsePackage[] Result { get; set; }
    }

    public class ResponsePackage
    {
        public int Id { get; set; }
        public string Lang { get; set; }
        public string Full_Code { get; set; }
        public string Local_Name { get; set; }
        public string Type { get; set; }
        public string Version { get; set; }
        public ResponseFile Model { get; set; }
        public ResponseFile Update { get; set; }
        public override string ToString()
        {
            return $"{Id} {Lang} {Full_Code} {Type} {Version}";
        }
    }

    /// <summary>
    /// Size and CompressedSize are text read with long.Parse, so they must hold integers.
    /// </summary>
    public class ResponseFile
    {
        public string Url { get; set; }
        public string Size { get; set; }
        public string CompressedSize { get; set; }
    }
}
