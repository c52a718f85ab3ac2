/*
 * Converts the service's language list into sorted Language objects for the app. Each entry is
 * checked for required fields, and its named modes become online capability flags. Its display
 * name comes from application resources, and its flag asset from a resource set embedded in the
 * entry assembly. When a models response is given, matching packages become download items: the
 * highest version is kept for each model type, and items are marked installed from the supplied
 * installed list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Windows;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.Services
{
    public class GetLanguagesResponse
    {
        /// <summary>
        /// These names are compared with ResponseMode.Name using exact, case-sensitive string
        /// equality, so they must match the service text character for character.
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
            var assembly = System.Reflection.Assembly.GetEntryAssembly();
            var resourceNames = assembly.GetManifestResourceNames();
            // The first manifest resource of the entry assembly is read as the flag image set and
            // disposed when the method returns.
            using var flags = new ResourceSet(assembly.GetManifestResourceStream(resourceNames[0]));

            var retval = new List<Language>();

            foreach (var respLang in Result)
            {
                // A single entry missing any required field aborts the whole conversion, so no
                // partial list is returned.
                if (respLang.Full_Code == null || respLang.Code_Alpha_1 == null || respLang.EnglishName == null || respLang.FlagPath == null)
                {
                    string err = "API format was changed. Update application.";
                    throw new TranslateException(err);
                }

                // A flag is true only when Modes contains a non-null entry with the matching name
                // and Value true; for example, a Translation entry with Value false gives false.
                bool canTranslateOnline = respLang.Modes == null ? false : respLang.Modes.FirstOrDefault(d => d != null && d.Name == TRANSLATE_KEY && d.Value) == null ? false : true;
                bool canTextToSpeechOnline = respLang.Modes == null ? false : respLang.Modes.FirstOrDefault(d => d != null && d.Name == SPEECH_SYNTHESIS_KEY && d.Value) == null ? false : true;
                bool canSpeechToTextOnline = respLang.Modes == null ? false : respLang.Modes.FirstOrDefault(d => d != null && d.Name == SPEECH_RECOGNITION_KEY && d.Value) == null ? false : true;
                bool canReadFromImageOnline = respLang.Modes == null ? false : respLang.Modes.FirstOrDefault(d => d != null && d.Name == IMAGE_RECOGNITION_KEY && d.Value) == null ? false : true;
                bool canReadObjectFromImageOnline = respLang.Modes == null ? false : respLang.Modes.FirstOrDefault(d => d != null && d.Name == IMAGE_OBJECT_RECOGNITION_KEY && d.Value) == null ? false : true;
                bool canTranslateWeb = respLang.Modes == null ? false : respLang.Modes.FirstOrDefault(d => d != null && d.Name == TRANSLATE_WEB_KEY && d.Value) == null ? false : true;
                bool canTranslateDocument = respLang.Modes == null ? false : respLang.Modes.FirstOrDefault(d => d != null && d.Name == TRANSLATE_DOCUMENT_KEY && d.Value) == null ? false : true;

                // This looks up a localized name keyed by the full code; a missing or blank
                // resource falls back to EnglishName below.
                string nameKey = Application.Current.Resources[respLang.Full_Code]?.ToString();
                var flag = flags.GetObject(respLang.FlagPath + ".png", true);
                // Flag lookup ignores case; when no image exists, the part before the first
                // underscore is used, so FlagPath "en_us" without "en_us.png" gives asset "en".
                string assetName = flag == null ? respLang.FlagPath?.Split('_')[0] : respLang.FlagPath;

                var language = new Language
                {
                    Code = respLang.Full_Code,
                    TwoLetterCode = respLang.Code_Alpha_1,
                    Name = !string.IsNullOrWhiteSpace(nameKey) ? nameKey : respLang.EnglishName,
                    AssetName = assetName,
                    IsDesktopOnlineTranslate = canTranslateOnline,
                    CanProduceVoiceOnline = canTextToSpeechOnline,
                    CanRecognizeImageOnline = canReadFromImageOnline,
                    CanTranslateWeb = canTranslateWeb,
                    CanTranslateDocument = canTranslateDocument,
                    CanRecognizeSpeechOnline = canSpeechToTextOnline
                };
                if (lmr != null)
                {
                    // Packages are tied to the language by the full code, not the two-letter code.
                    IEnumerable<ResponsePackage> rps = lmr.Result.Where((ResponsePackage m) => m.Full_Code == respLang.Full_Code);
                    foreach (ResponsePackage rp in rps)
                    {
                        ModelType type = ModelType.none;
                        // Packages whose simplified Type text does not parse into a ModelType name
                        // are skipped entirely.
                        if (Enum.TryParse(rp.Type.SimplifyDownloadTypeName(), out type))
                        {
                            var di = new DownloadItem
                            {
                                Language = language,
                                Type = type,
                                Version = Version.Parse(rp.Version),
                            };
                            if (rp.Model != null)
                            {
                                // Model and update sizes are added together, so a model of 100
                                // with an update of 20 yields 120; a non-numeric size throws.
                                di.Size += long.Parse(rp.Model.Size);
                                di.CompressedSize += long.Parse(rp.Model.CompressedSize);
                                di.ServerPath = rp.Model.Url;
                            }
                            if (rp.Update != null)
                            {
                                di.Size += long.Parse(rp.Update.Size);
                                di.CompressedSize += long.Parse(rp.Update.CompressedSize);
                                di.UpdatePath = rp.Update.Url;
                            }
                            // A package counts as installed only when the two-letter code, model
                            // type and exact normalized version string all match an installed
                            // record.
                            InstalledItem ii = installed?.FirstOrDefault(x => x.LanguageCode == di.Language.TwoLetterCode && x.Type == di.Type && x.Version == di.Version.ToString());
                            if (ii != null)
                            {
                                di.IsInstalled = true;
                                di.LocalPath = ii.LocalPath;
                            }
                            // Only one item per model type is kept; a newer version replaces the
                            // older one, while an equal or lower version is dropped, so 1.2 then
                            // 1.5 keeps 1.5.
                            var oldDownloadItem = language.DownloadItems.FirstOrDefault(d => d.Type == type);
                            if (oldDownloadItem == null)
                                language.DownloadItems.Add(di);
                            else if (oldDownloadItem.Version < di.Version)
                            {
                                language.DownloadItems.Remove(oldDownloadItem);
                                language.DownloadItems.Add(di);
                            }
                        }
                    }
                    // The offline flags are set only when a models response was passed; otherwise
                    // they keep the Language defaults.
                    language.CanRecognizeImageOffline = language.DownloadItems.FirstOrDefault(d => d.Type == ModelType.ocr) != null;
                    language.CanTranslateOffline = language.DownloadItems.FirstOrDefault(d => d.Type == ModelType.translate) != null;
                }
                retval.Add(language);
            }
            // The sort is by the display name chosen above, using culture-sensitive string
            // comparison.
            retval.Sort((Language l1, Language l2) => l1.Name.CompareTo(l2.Name));
            return retval;
        }
    }
}
