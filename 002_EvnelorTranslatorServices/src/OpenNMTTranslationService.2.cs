/*
 * Offline translation service that loads language-pair model descriptions from an XML file and
 * runs text through native translation libraries, one loaded model slot at a time. The constructor
 * reads languagePairs.xml into _languagePairs, registers the instance through GSP and subscribes
 * to model-download events. Translate picks a direct pair or builds a pivot pair through English,
 * calls SetCurrentPair to load models into native slots 1 and 2, then sends text in chunks through
 * slot 1 and, for pivot pairs, through slot 2. Finished downloads add entries via
 * SaveLanguagePair, which updates both the XML file and the in-memory list. _currentPair is the
 * shared state that records which models are loaded, and Dispose closes both slots in both
 * libraries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Evnelor.Translator.Common;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.Configuration;
using System.IO;
using System.Xml.Linq;

namespace Evnelor.Translator.Services
{
    /// <summary>
    /// Serves several service interfaces from one instance; the dictionary and image members
    /// forward to other registered services, while translation runs here through the native
    /// libraries.
    /// </summary>
    public class OpenNMTTranslationService : IOfflineTranslationService, ITranslationService, IDictionaryService, IImageTranslationService, ILanguagePairsService, IDisposable
    {
        /// <summary>
        /// Beam width passed to initCylania. It applies only to older model packages, because
        /// language_pack_2 models are initialised without it.
        /// </summary>
        private const int BEAM_SEARCH = 3;
        private const char _newLineSymbol = '¤';
        private LanguagePair _currentPair = null;
        private List<LanguagePair> _languagePairs = new List<LanguagePair>();
        /// <summary>
        /// Starts at 500 and is replaced in the constructor by a positive
        /// offlineTranslateMaxSymbolsCount setting; TextHelper.SplitText uses it as the chunk
        /// length limit.
        /// </summary>
        private readonly int _chunkSize = 500;//the maximum number of characters in one chunk that can be translited in one pass
        /// <summary>
        /// Initial capacity of each StringBuilder that the native translate and init calls write
        /// results, errors and unknown words into.
        /// </summary>
        private readonly int _ctranslatorBufferSize = 16000; //it's a maximum size of translit one chunk of data
        /// <summary>
        /// Spaces and percent signs are trimmed from both ends of each chunk before it is sent, and
        /// a chunk that becomes empty is skipped.
        /// </summary>
        private readonly char[] _trimSymbols = new char[] { ' ', '%' };
        /// <summary>
        /// Sentence-ending characters that TextHelper.SplitText is given as split points when it
        /// cuts text into chunks.
        /// </summary>
        private readonly char[] _splitSymbols = new char[] { '.', '!', '?' };
        private readonly char[] _wrappedLeftSymbols = new char[] { ')', '}', ']', ',', ':', ';', '.', '!', '?', '¿', '¡', _newLineSymbol };
        private readonly char[] _wrappedRightSymbols = new char[] { '(', '{', '[', _newLineSymbol };
        /// <summary>
        /// Holds only the file name until the constructor combines it with the Cylania user folder;
        /// every later load and save uses the combined path.
        /// </summary>
        private readonly string _pairsPath = "languagePairs.xml";

        #region WRAPPERS
        /// <summary>
        /// Older-package entry point: loads a model and phrase table into the native slot given by
        /// index (1 or 2 in this class); a non-zero return means failure, with text in error.
        /// </summary>
        [DllImport("cylania_ctranslator.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "initCylania")]
        public static extern int initCylania([MarshalAs(UnmanagedType.LPStr)] string model, [MarshalAs(UnmanagedType.LPStr)] string ptTablePath, Int32 beamSearch, int index, StringBuilder error, int showUnknown);

        /// <summary>
        /// Translates a null-terminated UTF-8 byte string with the model in slot index, writing
        /// output to resultText and unknown words to unknownWords; non-zero return means failure.
        /// </summary>
        [DllImport("cylania_ctranslator.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "translateCylania")]
        public static extern int translateCylania(byte[] sourceText, byte[] language, StringBuilder resultText, int index, StringBuilder error, StringBuilder unknownWords);

        /// <summary>
        /// Frees the model held in the given slot of the older library.
        /// </summary>
        [DllImport("cylania_ctranslator.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "closeCylania")]
        public static extern int closeCylania(int index, StringBuilder error);

        #endregion

        /// <summary>
        /// Exposes the live list, so pivot pairs added by Translate and pairs saved by
        /// SaveLanguagePair show up here.
        /// </summary>
        public List<LanguagePair> LanguagePairs { get { return _languagePairs; } }

        public OpenNMTTranslationService()
        {
            // The setting is parsed as an integer; a missing, non-numeric, zero or negative value
            // keeps the 500-character default.
            var timeout_str = ConfigurationManager.AppSettings["offlineTranslateMaxSymbolsCount"];
            int max = 0;
            if (timeout_str != null && Int32.TryParse(timeout_str, out max) && max > 0)
            {
                _chunkSize = max;
            }

            var CylaniaUserFolder = GSP.Get<ISettingsService>().GetCylaniaUserFolder();
            // From here on _pairsPath points into the user folder, so every read and write of
            // pairs goes to that one file.
            _pairsPath = Path.Combine(CylaniaUserFolder, _pairsPath);

            // An empty root element is written when the file is missing, so XDocument.Load below
            // always finds a document and the loop simply adds no pairs.
            if (!File.Exists(_pairsPath)) File.WriteAllText(_pairsPath, "<languagePairs></languagePairs>");

            XDocument pairsDoc = XDocument.Load(_pairsPath);
            foreach (XElement pair in pairsDoc.Descendants("languagePair"))
            {
                // sourceLanguage, targetLanguage, model and ptTablePath are read with .Value
                // directly, so an element without one of them throws here; the three newer
                // attributes use ?.Value and become null when absent.
                var languagePair = new LanguagePair
                {
                    SourceLanguage = pair.Attribute("sourceLanguage").Value,
                    TargetLanguage = pair.Attribute("targetLanguage").Value,
                    ModelPath = pair.Attribute("model").Value,
                    PtTablePath = pair.Attribute("ptTablePath").Value,

                    ExportModelDir = pair.Attribute("exportModelDir")?.Value,
                    FromSpmModel = pair.Attribute("fromSpmModel")?.Value,
                    ToSpmModel = pair.Attribute("toSpmModel")?.Value
                    
                };

                _languagePairs.Add(languagePair);
            }

            // Registers this instance so other code can get it as the offline translation and
            // language-pair service.
            GSP.Add<IOfflineTranslationService>(this);
            GSP.Add<ILanguagePairsService>(this);

            // Both subscriptions are optional; if the main window or downloader is not registered
            // yet, no handler is attached.
            var mainWindow = GSP.Get<IMainWindow>();
            if (mainWindow != null)
                mainWindow.LanguagePairChanged += MainWindow_LanguagePairChanged;

            var downloder = GSP.Get<IModelDownloader>();
            if (downloder != null)
                downloder.DownloadModelCompleted += Downloader_DownloadModelCompleted;
        }

        /// <summary>
        /// Builds the language list from the two JSON files whose paths come from
        /// CylaniaTranslationService, then flags each language that the offline speech helpers
        /// support.
        /// </summary>
        public List<Language> GetLanguages()
        {
            List<Language> languages =new List<Language>();

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            string jsonString = File.ReadAllText(CylaniaTranslationService.LANG_LIST_PATH);
            GetLanguagesResponse langList = serializer.Deserialize<GetLanguagesResponse>(jsonString);

            jsonString = File.ReadAllText(CylaniaTranslationService.MODELS_JSON_PATH);
            LanguageModelsResponse modelList = serializer.Deserialize<LanguageModelsResponse>(jsonString);
            languages = langList.ConvertToLanguages(modelList, null).ToList();
            List<string> SupportedLanguagesForOfflineRecognition = SpeechHelper.GetOfflineRecognitionLangs();
            List<string> SupportedLanguages = SpeechHelper.GetOfflineSynthesizerLangs();
            foreach (Language lang in languages)
            {
                if (!string.IsNullOrWhiteSpace(lang.TwoLetterCode))
                {
                    // Only the part before the first hyphen is compared, so "pt-BR" is checked as
                    // "pt" against both speech lists.
                    string twoLetterCode = lang.TwoLetterCode.Split('-')[0];
                    if (SupportedLanguagesForOfflineRecognition.Contains(twoLetterCode))
                    {
                        lang.CanRecognizeSpeechOffline = true;
                    }
                    if (SupportedLanguages.Contains(twoLetterCode))
                    {
                        lang.CanProduceVoiceOffline = true;
                    }
                }
            }

            return languages;
        }

        /// <summary>
        /// Returns the text unchanged when both codes are equal or any input is blank; otherwise
        /// the result is the chunk-by-chunk native translation, or a TranslateException is thrown.
        /// </summary>
        public TranslateResponse Translate(string text, string sourceLanguageCode, string targetLanguageCode)
        {
            TranslateResponse response = new TranslateResponse
            {
                From = sourceLanguageCode,
                Source = text,
                Result = text
            };


            if (sourceLanguageCode != targetLanguageCode && !string.IsNullOrWhiteSpace(text) && !string.IsNullOrWhiteSpace(sourceLanguageCode) && !string.IsNullOrWhiteSpace(targetLanguageCode))
            {
                //"en_US"  -> "en"
                sourceLanguageCode = sourceLanguageCode.Split('_')[0];
                // A code without an underscore, such as "en", is left as it is.
                targetLanguageCode = targetLanguageCode.Split('_')[0];

                string _result = "";
                try
                {
                    Int32 res = -1;

                    // Reusing _currentPair when it already matches keeps the same instance, so
                    // SetCurrentPair sees ReferenceEquals and does not reload the models.
                    LanguagePair languagePair = (_currentPair != null && _currentPair.SourceLanguage == sourceLanguageCode && _currentPair.TargetLanguage == targetLanguageCode) ? _currentPair : _languagePairs.Find((p) => { return p.SourceLanguage == sourceLanguageCode && p.TargetLanguage == targetLanguageCode; });
                    // With no direct pair, a pivot through English is tried: for de to fr it needs
                    // de-en and en-fr entries and translates German to English, then English to
                    // French.
                    if (languagePair == null)
                    {
                        var pair1 = _languagePairs.Find(p => { return p.SourceLanguage == sourceLanguageCode && p.TargetLanguage == "en"; });
                        var pair2 = _languagePairs.Find(p => { return p.TargetLanguage == targetLanguageCode && p.SourceLanguage == "en"; });

                        if (pair1 != null && pair2 != null)
                        {
                            // The pivot pair copies every model path from the source-to-English
                            // pair and keeps the English-to-target pair as LinkedPair, which is
                            // loaded into native slot 2.
                            languagePair = new LanguagePair { SourceLanguage = sourceLanguageCode, TargetLanguage = targetLanguageCode, ModelPath = pair1.ModelPath, PtTablePath = pair1.PtTablePath, ArpaCPath = pair1.ArpaCPath, ExportModelDir = pair1.ExportModelDir, FromSpmModel = pair1.FromSpmModel, PhraseTableCPath = pair1.PhraseTableCPath, ToSpmModel = pair1.ToSpmModel, WeightsCPath = pair1.WeightsCPath, LinkedPair = pair2 };
                            // The pivot pair is cached in _languagePairs, so later calls for the
                            // same codes find it directly and CheckModelsExists reports it; it is
                            // not written to the XML file.
                            _languagePairs.Add(languagePair);
                        }

                    }


                    if (languagePair != null)
                    {
                        // Loads the models if this pair is not the one already loaded; it throws
                        // if files or native libraries are missing, before any text is sent.
                        SetCurrentPair(languagePair);

                        DateTime st = DateTime.Now;
                        var UnknownWords = new List<UnknownWords>(); 

                        StringBuilder resultText = new StringBuilder(_ctranslatorBufferSize, Int32.MaxValue);
                        StringBuilder error = new StringBuilder(_ctranslatorBufferSize, Int32.MaxValue);
                        List<string> str=TextHelper.SplitText(text.Trim(), _chunkSize, _splitSymbols); //split text, because API can not get too much characters at one time 
                        // Chunks are consumed from the front of the list, and each chunk's output
                        // is appended in order, so the result keeps the order of the source text.
                        while (str.Count > 0)
                        {
                            string part = str[0];
                            str.RemoveAt(0); //remove add-on string from original text

                            part = part.Trim(_trimSymbols);
                            if (part.Length == 0) continue;

                            // A chunk that began with a line break has its leading CR and LF
                            // removed before translation, and a newline is put back in front of
                            // its output further down, keeping paragraph breaks.
                            var once_more = part.StartsWith(Environment.NewLine);
                            if (once_more)
                                part = part.TrimStart(new char[] { '\r', '\n' });

                            //encoding
                            part = part.Replace("\r", ""); //symbol CR may cause the end of work of library used for translit, so it is better to remove it
                            // The native call takes a C string, so the UTF-8 bytes get an explicit
                            // null terminator.
                            byte[] ptext = Encoding.UTF8.GetBytes(part + "\0");
                            byte[] pLang = Encoding.UTF8.GetBytes(sourceLanguageCode);

                            StringBuilder pres = new StringBuilder(_ctranslatorBufferSize, Int32.MaxValue);
                            StringBuilder unknown = new StringBuilder(_ctranslatorBufferSize, Int32.MaxValue);
                            // The branch follows whichever library _currentPair was loaded with;
                            // slot 1 always holds the first pair's model.
                            if (_currentPair.IsLangPack2Used)
                                res = TranslateWrapper.translateCylania(ptext, pres, 1, error);
                            else
                                res = translateCylania(ptext, pLang, pres, 1, error, unknown); //index param =1 stands for first language pair, that defined as a "languagePair.current", index param =2 stands for linked language pair (must be defined in languagePair.current.linked)
                            // Any non-zero return stops the whole translation; chunks already
                            // translated are discarded with the exception.
                            if (res != 0) throw new TranslateException($"translation failed: {error}", null, TranslateError.Unknown);
                            // Unknown words are collected per chunk, labelled with the pair that
                            // produced them, and stored together after all chunks are done.
                            if (unknown.ToString().Trim().Length > 0) UnknownWords.Add(new Translator.Common.UnknownWords { From = _currentPair.SourceLanguage, To = _currentPair.TargetLanguage, Words = unknown.ToString().Trim() });

                            // For a pivot pair the first pass output becomes the input of the
                            // second pass in slot 2, e.g. German to English, then that English to
                            // French.
                            if (_currentPair?.LinkedPair != null)
                            {
                                unknown = new StringBuilder(_ctranslatorBufferSize, Int32.MaxValue);
                                // The first pass output is passed through ToUpperFirstLetter and
                                // null-terminated; pres is cleared so the second pass writes into
                                // an empty buffer.
                                ptext = Encoding.UTF8.GetBytes(pres.ToString().ToUpperFirstLetter() + "\0");
                                pres.Clear();
                                if (_currentPair.LinkedPair.IsLangPack2Used) //linked pair could be from language_pack_2 or older one version (for example lv-en model packages)
                                    res = TranslateWrapper.translateCylania(ptext, pres, 2, error);
                                else
                                    res = translateCylania(ptext, pLang, pres, 2, error, unknown);
                                if (res != 0) throw new TranslateException($"translation failed: {error}", null, TranslateError.Unknown);
                                if (unknown.ToString().Trim().Length > 0) UnknownWords.Add(new Translator.Common.UnknownWords { From = _currentPair.LinkedPair.SourceLanguage, To = _currentPair.LinkedPair.TargetLanguage, Words = unknown.ToString().Trim() });
                            }

                            // Restores the line break removed from the start of this chunk before
                            // its translation is appended.
                            if (once_more) resultText.Append(Environment.NewLine);

                            var rs = pres.ToString();
                            //decoding
                            resultText.Append(rs);
                            // The per-chunk buffer is emptied so the next chunk's output does not
                            // follow this one's.
                            pres.Clear();
                        }
                        _result = resultText.ToString(); 
                        resultText.Clear();

                        byte[] bytes = Encoding.Default.GetBytes(_result);
                        _result = Encoding.UTF8.GetString(bytes);

                        TimeSpan duration = DateTime.Now - st;

                        IStorageService _storageService = GSP.Get<IStorageService>();
                        // Unknown words are saved only when some were reported and a storage
                        // service is registered.
                        if (UnknownWords.Count>0 && _storageService!=null)_storageService.AddUnknownWords(UnknownWords);
                    }
                    else throw new TranslateException("model files for these languages are not specified", null, TranslateError.ModelNotFound);
                }
                catch (Exception ex)
                {
                    if (!(ex is TranslateException)) throw new TranslateException(ex.Message, ex, TranslateError.Unknown);
                    else throw ex;
                }

                // Reached only on success, since every failure path above throws.
                response.Result = _result;
            }

            return response;
        }

        /// <summary>
        /// Translates each item on its own through Translate; blank items are copied to the output
        /// as they are.
        /// </summary>
        public TranslateResponse TranslateArray(string[] textArray, string from, string to, int translateLimit, int rowCount = 20, int delayMsec = 500)
        {
            TranslateResponse response = new TranslateResponse { From = from };
            response.Source = textArray;

            List<string> translatedParts = new List<string>();

            if (textArray != null)
            {
                foreach (string str in textArray)
                {
                    if (!string.IsNullOrWhiteSpace(str))
                    {
                        var partResponse = Translate(str, from, to);
                        if (partResponse.Result != null)
                        {
                            var trans_str = partResponse.Result?.ToString();
                            if (!str.EndsWith("\n")) trans_str = trans_str?.Trim(new char[] { '\n' });  //if source was not ended with new line symbol, it may be added by translation service, so remove it (used for subtitles) 
                            translatedParts.Add(trans_str);
                        }
                    }
                    else
                    {
                        translatedParts.Add(str);
                    }

                }
            }

            response.Result = translatedParts.ToArray();

            return response;
        }

        public void SaveLanguagePair(LanguagePair pair)
        {
            // Pairs that are null or not IsValid are ignored, so neither the file nor the list
            // changes.
            if (pair != null && pair.IsValid)
            {
                // The file is reloaded from disk each time, so the write below is based on its
                // current contents rather than on _languagePairs.
                XDocument pairsDoc = XDocument.Load(_pairsPath);
                var rootElement = pairsDoc.Root;
                if (rootElement != null)
                {
                    bool exist_pair = false;
                    // Every element matching both languages is updated, so duplicate entries in
                    // the file all receive the same paths.
                    foreach (XElement p in rootElement.Descendants("languagePair"))
                    {
                        if (p.Attribute("sourceLanguage").Value == pair.SourceLanguage && p.Attribute("targetLanguage").Value == pair.TargetLanguage)
                        {
                            // Null paths are written as empty strings, so after a restart the
                            // constructor reads them back as empty strings rather than null.
                            var atributes = new Dictionary<string, string>
                            {                                
                                ["exportModelDir"] = pair.ExportModelDir ?? string.Empty,
                                ["fromSpmModel"] = pair.FromSpmModel ?? string.Empty,
                                ["toSpmModel"] = pair.ToSpmModel ?? string.Empty,

                                ["model"] = pair.ModelPath ?? string.Empty,
                                ["ptTablePath"] = pair.PtTablePath ?? string.Empty,
                            };

                            foreach (string atribute_key in atributes.Keys)
                            {
                                var attribute = p.Attribute(atribute_key);
                                if (attribute == null)
                                {
                                    attribute = new XAttribute(atribute_key, atributes[atribute_key]);
                                    p.Add(attribute);
                                }
                                else
                                {
                                    attribute.Value = atributes[atribute_key];
                                }
                            }

                            exist_pair = true;
                        }
                    }

                    // A new element is appended only when no existing entry matched the source and
                    // target languages.
                    if (!exist_pair)
                    {
                        XElement newPair = new XElement("languagePair",
                            new XAttribute("sourceLanguage", pair.SourceLanguage),
                            new XAttribute("targetLanguage", pair.TargetLanguage),
                            new XAttribute("exportModelDir", pair.ExportModelDir ?? string.Empty),
                            new XAttribute("fromSpmModel", pair.FromSpmModel ?? string.Empty),
                            new XAttribute("toSpmModel", pair.ToSpmModel ?? string.Empty),                            
                            new XAttribute("model", pair.ModelPath ?? string.Empty),
                            new XAttribute("ptTablePath", pair.PtTablePath ?? string.Empty)

                        );
                        rootElement.Add(newPair);
                    }
                }

                var xmlDocStr = pairsDoc.ToString();
                // The whole document is rewritten, including pairs that this instance did not
                // change.
                File.WriteAllText(_pairsPath, xmlDocStr);

                // Contains uses LanguagePair equality, so the list gains the pair only if no equal
                // item is already present.
                if (!_languagePairs.Contains(pair)) _languagePairs.Add(pair);
            }
        }

        #region STUB METHODS
        /// <summary>
        /// Forwards to the IDictionaryService registered in GSP and returns null when none is
        /// registered.
        /// </summary>
        public LexicalMeaningResponse GetLexicalMeaning(string word, string fromCode, string toCode)
        {
            IDictionaryService dictionaryService = GSP.Get<IDictionaryService>();
            return dictionaryService?.GetLexicalMeaning(word, fromCode, toCode);
        }

        /// <summary>
        /// Forwards to the registered IDictionaryService, or returns null when none is registered.
        /// </summary>
        public SentencesByWordResponse GetSentencesByWord(string word, string fromCode, string toCode)
        {
            IDictionaryService dictionaryService = GSP.Get<IDictionaryService>();
            return dictionaryService?.GetSentencesByWord(word, fromCode, toCode);
        }
        /// <summary>
        /// Forwards to the registered IDictionaryService, or returns null when none is registered.
        /// </summary>
        public System.Collections.IEnumerable GetWordDictionary(string word, string langCode)
        {
            IDictionaryService dictionaryService = GSP.Get<IDictionaryService>();
            return dictionaryService?.GetWordDictionary(word, langCode);
        }

        /// <summary>
        /// True only for an exact source and target match in _languagePairs, which includes pivot
        /// pairs that Translate has already cached.
        /// </summary>
        public bool CheckModelsExists(String sourceLanguageCode, String targetLanguageCode)
        {
            var pairs = _languagePairs?.FirstOrDefault((p) => { return p.SourceLanguage == sourceLanguageCode && p.TargetLanguage == targetLanguageCode; });
            return pairs != null;
        }

        /// <summary>
        /// Forwards to the registered IImageOfflineTranslationService, or returns null when none is
        /// registered.
        /// </summary>
        public TranslatedImage TranslateImage(string filePath, string fromCode, string toCode)
        {
            IImageOfflineTranslationService imageOfflineTranslationService = GSP.Get<IImageOfflineTranslationService>();
            return imageOfflineTranslationService?.TranslateImage(filePath, fromCode, toCode);
        }
        #endregion

        #region  Dispose 
        /// <summary>
        /// Closes slots 1 and 2 in both native libraries whatever was loaded, and ignores any
        /// exception, including a library that cannot be found.
        /// </summary>
        public void Dispose()
        {
            try
            {
                StringBuilder error = new StringBuilder(1000, Int32.MaxValue);
                Int32 res = closeCylania(1, error); //free memory and shutdown translation library
                res = closeCylania(2, error);
                res = TranslateWrapper.closeCylania(1, error);
                res = TranslateWrapper.closeCylania(2, error);
            }
            catch (Exception)
            {
            }
        }
        #endregion

        /// <summary>
        /// Loads pair into native slot 1 and its LinkedPair into slot 2 unless pair is the same
        /// instance as _currentPair and forceReload is false; a null or invalid pair is ignored.
        /// </summary>
        private void SetCurrentPair(LanguagePair pair, bool forceReload = false)
        {
            if (pair != null && pair.IsValid)
            {
                Int32 nres = -1;
                if (!ReferenceEquals(_currentPair, pair) || forceReload)
                {
                    // Missing model files for either the pair or its linked pair are reported
                    // before any loaded model is closed.
                    if (false == pair.CheckFilesExisted() || (pair.LinkedPair != null && false == pair.LinkedPair.CheckFilesExisted())) throw new TranslateException("language model files not found", null, TranslateError.ModelNotFound);

                    if (pair.IsLangPack2Used)
                    {
                        // The library files are looked up by bare name, so they are checked
                        // relative to the process working directory.
                        if (File.Exists("Cylania_C_Translator_Lib.dll") && File.Exists("tensorflow.dll") && File.Exists("sentencepiece.dll"))
                        {
                            try
                            {
                                DateTime st = DateTime.Now;

                                Int32 res_fre = -1;

                                StringBuilder error = new StringBuilder(1000, Int32.MaxValue);
                                if (_currentPair != null)
                                {
                                    // Each slot is closed with the library that loaded it, since
                                    // the old pair and its linked pair may each come from a
                                    // different package format.
                                    res_fre = _currentPair.IsLangPack2Used ? TranslateWrapper.closeCylania(1, error) : closeCylania(1, error);  //we need to free translit library memeory before loading new model
                                    if (_currentPair.LinkedPair != null)
                                    {
                                        res_fre = _currentPair.LinkedPair.IsLangPack2Used ? TranslateWrapper.closeCylania(2, error) : closeCylania(2, error);
                                    }
                                }

                                // language_pack_2 models are loaded from the export directory and
                                // the two SentencePiece model files, without a beam width.
                                nres = TranslateWrapper.initCylania(pair.ExportModelDir, pair.FromSpmModel, pair.ToSpmModel, 1, error);
                                if (nres != 0) throw new TranslateException($"language model not loaded: {error}", null, TranslateError.Unknown);
                                // The linked pair is loaded only when it is valid; an invalid
                                // linked pair leaves slot 2 unloaded.
                                if (pair.LinkedPair != null && pair.LinkedPair.IsValid)
                                {
                                    nres = pair.LinkedPair.IsLangPack2Used ? TranslateWrapper.initCylania(pair.LinkedPair.ExportModelDir, pair.LinkedPair.FromSpmModel, pair.LinkedPair.ToSpmModel, 2, error) : initCylania(pair.LinkedPair.ModelPath, pair.LinkedPair.PtTablePath, BEAM_SEARCH, 2, error, 1);  //linked pair could be from language_pack_2 or older one version (for example lv-en model packages)
                                    Console.WriteLine($"{DateTime.Now} init 2 code {nres} error {error}");
                                    if (nres != 0) throw new TranslateException($"language model not loaded: {error}", null, TranslateError.Unknown);
                                }

                                TimeSpan duration = DateTime.Now - st;

                                // Set only after both inits succeed. On a failure the previous
                                // pair's models may already be closed, so _currentPair is cleared
                                // and the error goes on to Translate.
                                _currentPair = pair;
                            }
                            catch (Exception) { _currentPair = null; throw; }
                        }
                        else throw new TranslateException("translation library files (Cylania_C_Translator_Lib.dll, tensorflow.dll, sentencepiece.dll) not found", null, TranslateError.Unknown);
                    }
                    else
                    {
                        // Older packages need the older translation library and its two runtime
                        // DLLs, checked relative to the working directory.
                        if (File.Exists("cylania_ctranslator.dll") && File.Exists("libgcc_s_dw2-1.dll") && File.Exists("libstdc++-6.dll") )
                        {
                            try
                            {

                                DateTime st = DateTime.Now;

                                Int32 res_fre = -1;

                                StringBuilder error = new StringBuilder(1000, Int32.MaxValue);
                                if (_currentPair != null)
                                {
                                    // Frees the models of the previous pair and its linked pair,
                                    // each through the library that loaded it.
                                    res_fre = _currentPair.IsLangPack2Used ? TranslateWrapper.closeCylania(1, error) : closeCylania(1, error);  //we need to free translit library memeory before loading new model
                                    if (_currentPair.LinkedPair != null)
                                    {
                                        res_fre = _currentPair.LinkedPair.IsLangPack2Used ? TranslateWrapper.closeCylania(2, error) : closeCylania(2, error);
                                    }
                                }

                                // The last argument, 1, asks the library to report unknown words
                                // into the buffer given to translateCylania.
                                nres = initCylania(pair.ModelPath, pair.PtTablePath, BEAM_SEARCH, 1, error, 1);
                                if (nres != 0) throw new TranslateException($"language model not loaded: {error}", null, TranslateError.Unknown);
                                if (pair.LinkedPair != null && pair.LinkedPair.IsValid)
                                {
                                    // The linked pair may use either package format, so slot 2 is
                                    // initialised with the matching library.
                                    nres = pair.LinkedPair.IsLangPack2Used ? TranslateWrapper.initCylania(pair.LinkedPair.ExportModelDir, pair.LinkedPair.FromSpmModel, pair.LinkedPair.ToSpmModel, 2, error) : initCylania(pair.LinkedPair.ModelPath, pair.LinkedPair.PtTablePath, BEAM_SEARCH, 2, error, 1);
                                    Console.WriteLine($"{DateTime.Now} init 2 code {nres} error {error}");
                                    if (nres != 0) throw new TranslateException($"language model not loaded: {error}", null, TranslateError.Unknown);
                                }

                                TimeSpan duration = DateTime.Now - st;

                                // Set only after both inits succeed; on failure the catch below
                                // clears _currentPair so the next call loads again.
                                _currentPair = pair;
                            }
                            catch (Exception) { _currentPair = null; throw; }
                        }
                        else throw new TranslateException("translation library files (cylania_ctranslator.dll, libgcc_s_dw2-1.dll, libstdc++-6.dll) not found", null, TranslateError.Unknown);
                    }


                }
            }
        }

        private const string LANGUAGEPACK2_TAG= "language_pack_2";
        /// <summary>
        /// For a successful dictionary download into an existing folder, builds English-to-language
        /// and language-to-English pairs and saves both.
        /// </summary>
        private void Downloader_DownloadModelCompleted(object sender, DownloadModelCompletedArgs e)
        {
            if (e.Error == null && e.UserState is IDownloadItem item && item.Type == ModelType.Dictionary
                && !string.IsNullOrEmpty(item.LocalPath) && Directory.Exists(item.LocalPath))
            {
                var lang1 = "en";
                var lang2 = item.Language.TwoLetterCode;

                var pair1_2 = new LanguagePair { SourceLanguage = lang1, TargetLanguage = lang2 };
                var pair2_1 = new LanguagePair { SourceLanguage = lang2, TargetLanguage = lang1 };

                // language_pack_2 downloads are recognised by that text in the local path; other
                // downloads are scanned for model files.
                if (item.LocalPath.Contains(LANGUAGEPACK2_TAG)) //language_pack_2
                {
                    // With lang2 "lv", en-lv uses folder "en-lv" with en.spm.model as source and
                    // lv.spm.model as target model, and lv-en uses the reverse.
                    pair1_2.ExportModelDir = Path.Combine(item.LocalPath, $"{lang1}-{lang2}");
                    pair2_1.ExportModelDir = Path.Combine(item.LocalPath, $"{lang2}-{lang1}");

                    pair1_2.FromSpmModel = Path.Combine(pair1_2.ExportModelDir, $"{lang1}.spm.model");
                    pair2_1.FromSpmModel = Path.Combine(pair2_1.ExportModelDir, $"{lang2}.spm.model");

                    pair1_2.ToSpmModel = Path.Combine(pair1_2.ExportModelDir, $"{lang2}.spm.model");
                    pair2_1.ToSpmModel = Path.Combine(pair2_1.ExportModelDir, $"{lang1}.spm.model");

                }
                else
                {
                    // Files are matched by suffix: a file ending in "lv.desktop.t7" is the en-lv
                    // model and one ending in "en.desktop.pt" is the lv-en phrase table.
                    var files = Directory.EnumerateFiles(item.LocalPath.Replace("/", "\\"));
                    foreach (var file in files)
                    {
                        if (file.EndsWith(lang2 + ".desktop.t7")) pair1_2.ModelPath = file;
                        if (file.EndsWith(lang2 + ".desktop.pt")) pair1_2.PtTablePath = file;

                        if (file.EndsWith(lang1 + ".desktop.t7")) pair2_1.ModelPath = file;
                        if (file.EndsWith(lang1 + ".desktop.pt")) pair2_1.PtTablePath = file;
                    }
                }

                // Each pair is saved only if IsValid, so a download without matching files adds
                // nothing for that direction.
                SaveLanguagePair(pair1_2);
                SaveLanguagePair(pair2_1);
            }
        }

        private void MainWindow_LanguagePairChanged(Language sourceLanguage, Language targetLanguage)
        {
            if (sourceLanguage != null && targetLanguage != null)
            {
            }
        }

    }
}
