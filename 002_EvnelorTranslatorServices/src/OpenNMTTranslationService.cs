/*
 * Translates text offline by loading language-pair models into native translation libraries and
 * feeding them the text in chunks. Pairs are read from an XML file in the user folder into
 * _languagePairs, and new pairs are added to that file when a model download completes. Each
 * Translate call takes a static lock, chooses a direct pair or builds one that passes through
 * English, and loads it with SetCurrentPair. Native slot 1 holds the first leg and slot 2 holds
 * the optional second leg. The chunks go through one or both slots, and their outputs are joined.
 * Dictionary and image requests are passed on to other services registered with GSP.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.Services
{
    /// <summary>
    /// Runs as one object that registers itself with GSP as the offline translation and
    /// language-pair service. Its mutable state is _currentPair, which is the pair whose models sit
    /// in the native slots, and the pair list. The only guard on this state is the lock in
    /// Translate.
    /// </summary>
    public class OpenNMTTranslationService : IOfflineTranslationService, ITranslationService, IDictionaryService, IImageTranslationService, ILanguagePairsService, IDisposable
    {
        /// <summary>
        /// Exposes the live list, so callers see pairs added later by SaveLanguagePair and any
        /// English-pivot pairs built during translation.
        /// </summary>
        public List<LanguagePair> LanguagePairs => _languagePairs;
        private List<LanguagePair> _languagePairs = new List<LanguagePair>();

        /// <summary>
        /// Beam width passed to every initCylania call of the library declared here.
        /// </summary>
        private const int BEAM_SEARCH = 3;

        /// <summary>
        /// The pair whose models are loaded in native slots 1 (and 2 when it has a LinkedPair). It
        /// is null before the first load and after any failed load, and it is compared by reference
        /// in SetCurrentPair.
        /// </summary>
        private LanguagePair _currentPair;

        /// <summary>
        /// Chunk length handed to TextHelper.SplitText. It stays 500 unless the
        /// offlineTranslateMaxSymbolsCount setting parses to a positive integer.
        /// </summary>
        private readonly int _chunkSize = 500;
        /// <summary>
        /// Initial capacity of the StringBuilders passed to native code, which marshals a
        /// StringBuilder as a buffer of its capacity.
        /// </summary>
        private readonly int _ctranslatorBufferSize = 16000;

        //Characters to trim for split text for translation requests
        private readonly char[] _trimSymbols = new[] { ' ', '%' };
        /// <summary>
        /// Sentence-ending marks that SplitText may use as chunk boundaries.
        /// </summary>
        private readonly char[] _splitSymbols = new[] { '.', '!', '?' };
        //these symbols must be on the left or right side from NEXT/PREV wrapped text( for exmaple tab(Next)" weight(PREV) )
        private readonly char[] _wrappedLeftSymbols = new char[] { ')', '}', ']', ',', ':', ';', '.', '!', '?', '¿', '¡', '¤' };
        private readonly char[] _wrappedRightSymbols = new char[] { '(', '{', '[', '¤' };
        private const char _newLineSymbol = '¤';
        private const string LANGUAGEPACK2_TAG = "language_pack_2";

        /// <summary>
        /// Loads a model and phrase table into the native slot given by index. A return of 0 means
        /// success, and otherwise the error buffer holds the message.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cylania_ctranslator.dll", EntryPoint = "initCylania", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int initCylania([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string model, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string ptTablePath, int beamSearch, int index, System.Text.StringBuilder error, int showUnknown);

        /// <summary>
        /// Translates null-terminated UTF-8 bytes with the model in slot index. It writes the
        /// output and any unknown words into the given buffers and returns 0 on success.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cylania_ctranslator.dll", EntryPoint = "translateCylania", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int translateCylania(byte[] sourceText, byte[] language, System.Text.StringBuilder resultText, int index, System.Text.StringBuilder error, System.Text.StringBuilder unknownWords);

        /// <summary>
        /// Frees the model held in slot index.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cylania_ctranslator.dll", EntryPoint = "closeCylania", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int closeCylania(int index, System.Text.StringBuilder error);

        private readonly string _pairsPath = "languagePairs.xml";
        /// <summary>
        /// Static, so translations from every instance are serialized, and with them all loads and
        /// closes of the numbered native slots.
        /// </summary>
        private static object _syncObject = new object();

        /// <summary>
        /// Reads the chunk size setting, then creates languagePairs.xml in the user folder if it is
        /// absent. It then loads every pair from the file, registers with GSP, and subscribes to
        /// window and downloader events when those services exist.
        /// </summary>
        public OpenNMTTranslationService()
        {
            var chunkSizeString = ConfigurationManager.AppSettings["offlineTranslateMaxSymbolsCount"];
            if (chunkSizeString != null && int.TryParse(chunkSizeString, out var chunkSize) && chunkSize > 0)
            {
                _chunkSize = chunkSize;
            }
            // The file name in _pairsPath is combined with the user folder, so the bare
            // initializer value is only a file name.
            var baseFolder = GSP.Get<ISettingsService>().GetCylaniaUserFolder();

            _pairsPath = Path.Combine(baseFolder, _pairsPath);

            if (!File.Exists(_pairsPath))
            {
                // An empty root lets XDocument.Load succeed on first run and gives
                // SaveLanguagePair a root to append to.
                File.WriteAllText(_pairsPath, "<languagePairs></languagePairs>");
            }

            var doc = XDocument.Load(_pairsPath);
            foreach (var pairElement in doc.Descendants("languagePair"))
            {
                // The sourceLanguage, targetLanguage, model and ptTablePath attributes are read
                // without a null check, so an element missing any of them makes construction fail.
                // The three model-directory attributes are optional and become null when absent.
                var pair = new LanguagePair()
                {
                    SourceLanguage = pairElement.Attribute("sourceLanguage").Value,
                    TargetLanguage = pairElement.Attribute("targetLanguage").Value,
                    ModelPath = pairElement.Attribute("model").Value,
                    PtTablePath = pairElement.Attribute("ptTablePath").Value,
                    ExportModelDir = pairElement.Attribute("exportModelDir")?.Value,
                    FromSpmModel = pairElement.Attribute("fromSpmModel")?.Value,
                    ToSpmModel = pairElement.Attribute("toSpmModel")?.Value,
                };

                _languagePairs.Add(pair);
            }

            GSP.Add<IOfflineTranslationService>(this);
            GSP.Add<ILanguagePairsService>(this);

            var mw = GSP.Get<IMainWindow>();
            if (mw != null)
            {
                mw.LanguagePairChanged += MainWindow_LanguagePairChanged;
            }

            var downloader = GSP.Get<IModelDownloader>();
            if (downloader != null)
            {
                downloader.DownloadModelCompleted += Downloader_DownloadModelCompleted;
            }
        }

        /// <summary>
        /// Builds the language list from two JSON files named by CylaniaTranslationService
        /// constants. It then flags which languages the offline speech recognizer and synthesizer
        /// support.
        /// </summary>
        public List<Language> GetLanguages()
        {
            var result = new List<Language>();
            var serializer = new JavaScriptSerializer();
            // Lifts the serializer's default length cap so large language and model files
            // deserialize.
            serializer.MaxJsonLength = Int32.MaxValue;

            var jsonString = File.ReadAllText(CylaniaTranslationService.LANG_LIST_PATH);
            var apiResponse = serializer.Deserialize<GetLanguagesResponse>(jsonString);

            jsonString = File.ReadAllText(CylaniaTranslationService.MODELS_JSON_PATH);
            var models = serializer.Deserialize<LanguageModelsResponse>(jsonString);

            result = apiResponse.ConvertToLanguages(models).ToList();

            var offlineRecognitionLangs = SpeechHelper.GetOfflineRecognitionLangs();
            var offlineSynthesizeLangs = SpeechHelper.GetOfflineSynthesizerLangs();

            // Entries with a blank code are left unflagged.
            foreach (var item in result )
            {
                if( string.IsNullOrWhiteSpace(item.TwoLetterCode) )
                {
                    continue;
                }
                // Speech support is matched on the part before the first hyphen, so "en-US" is
                // looked up as "en".
                var twoLetterCode = item.TwoLetterCode.Split('-')[0];
                if (offlineRecognitionLangs.Contains(twoLetterCode))
                {
                    item.CanRecognizeSpeechOffline = true;
                }
                if (offlineSynthesizeLangs.Contains(twoLetterCode))
                {
                    item.CanProduceVoiceOffline = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Entry point for single texts. The lock keeps two calls from reloading or using the
        /// shared native slots at the same time.
        /// </summary>
        public TranslateResponse Translate(string text, string sourceLanguageCode, string targetLanguageCode)
        {
            lock (_syncObject)
            {
                return TranslateInternal(text, sourceLanguageCode, targetLanguageCode);
            }
        }

        /// <summary>
        /// Translates text without locking, so callers other than Translate must hold _syncObject
        /// themselves. It picks a pair, loads it, sends each chunk through slot 1 and the optional
        /// slot 2, and returns the joined output. Any failure surfaces as TranslateException.
        /// </summary>
        public TranslateResponse TranslateInternal(string text, string sourceLanguageCode, string targetLanguageCode)
        {
            // Result starts as the input, so the early return below gives back the text unchanged.
            TranslateResponse response = new TranslateResponse()
            {
                From = sourceLanguageCode,
                Source = text,
                Result = text
            };

            // Same languages, blank text or a blank code skip translation and return the original
            // text.
            if (sourceLanguageCode == targetLanguageCode || string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(sourceLanguageCode) || string.IsNullOrWhiteSpace(targetLanguageCode))
            {
                return response;
            }

            // Only the part before an underscore is matched against pairs, so "de_DE" looks up
            // "de".
            sourceLanguageCode = sourceLanguageCode.Split('_')[0];
            targetLanguageCode = targetLanguageCode.Split('_')[0];

            var translatedText = string.Empty;

            try
            {
                // The loaded pair is reused when it matches, which avoids the list search and lets
                // SetCurrentPair skip the reload through its reference check.
                var pair = _currentPair != null && _currentPair.SourceLanguage == sourceLanguageCode && _currentPair.TargetLanguage == targetLanguageCode ? _currentPair : _languagePairs.Find(p => p.SourceLanguage == sourceLanguageCode && p.TargetLanguage == targetLanguageCode);
                // Try to get a connection through English
                if (pair == null)
                {
                    // For a de→fr request with no direct pair, this needs both de→en and en→fr in
                    // the list.
                    var source2EnPair = _languagePairs.Find(p => p.SourceLanguage == sourceLanguageCode && p.TargetLanguage == "en");
                    var en2TargetPair = _languagePairs.Find(p => p.TargetLanguage == targetLanguageCode && p.SourceLanguage == "en");
                    if (source2EnPair != null && en2TargetPair != null)
                    {
                        // The pivot pair carries the source→en model files for slot 1, and
                        // LinkedPair holds en→target for slot 2. Its codes are the requested ones,
                        // so later requests for the same languages find it directly.
                        pair = new LanguagePair()
                        {
                            SourceLanguage = sourceLanguageCode,
                            TargetLanguage = targetLanguageCode,
                            ModelPath = source2EnPair.ModelPath,
                            PtTablePath = source2EnPair.PtTablePath,
                            ArpaCPath = source2EnPair.ArpaCPath,
                            ExportModelDir = source2EnPair.ExportModelDir,
                            FromSpmModel = source2EnPair.FromSpmModel,
                            PhraseTableCPath = source2EnPair.PhraseTableCPath,
                            ToSpmModel = source2EnPair.ToSpmModel,
                            WeightsCPath = source2EnPair.WeightsCPath,
                            LinkedPair = en2TargetPair,
                        };
                        // Added only to the in-memory list, not written to the XML, so the pivot
                        // is built again after a restart.
                        _languagePairs.Add(pair);
                    }
                }
                if (pair != null)
                {
                    // Loads the models for the pair unless it is already current. This throws when
                    // files or libraries are missing or when the native init fails.
                    SetCurrentPair(pair);
                    // A null here means no pair is loaded after the attempt, and translating
                    // against empty slots is not allowed.
                    if (_currentPair == null)
                    {
                        var models = string.Join(" ", _languagePairs.Select(x => x.ToString()));
                        Logger.Log.Warn($"{nameof(OpenNMTTranslationService)}.{nameof(Translate)} - Cannot set current pair [{sourceLanguageCode}] [{targetLanguageCode} {models}]");
                        throw new TranslateException("Cannot load language pair", null, TranslateError.UnknownError);
                    }

                    var start = DateTime.Now;

                    int res;
                    var unknownWordsList = new List<UnknownWords>();
                    var translatedTextBuilder = new StringBuilder(_ctranslatorBufferSize, Int32.MaxValue);
                    // One error buffer is shared by every native call for this text, so a failure
                    // message reports whatever the failing call wrote.
                    var error = new StringBuilder(_ctranslatorBufferSize, Int32.MaxValue);

                    // The trimmed text is split into chunks of about _chunkSize characters, which
                    // are consumed from the front as a queue so that output order matches input
                    // order.
                    var wholeParts = TextHelper.SplitText(text.Trim(), _chunkSize, _splitSymbols);
                    while (wholeParts.Count > 0)
                    {
                        var wholePart = wholeParts[0];
                        wholeParts.RemoveAt(0);
                        // Spaces and percent signs are trimmed from both ends, and a chunk left
                        // empty is skipped without adding output.
                        wholePart = wholePart.Trim(_trimSymbols);

                        if( wholePart.Length == 0 )
                        {
                            continue;
                        }

                        // A chunk that starts with a line break has its leading CR/LF characters
                        // removed and one Environment.NewLine placed before its translation. For
                        // example, "\r\n\r\nHi" is sent as "Hi" and comes back after a single
                        // newline.
                        bool newLine = wholePart.StartsWith(Environment.NewLine);
                        if (newLine)
                        {
                            wholePart = wholePart.TrimStart('\r', '\n');
                        }

                        // Carriage returns inside the chunk are removed, so the native code sees
                        // only "\n" line breaks.
                        wholePart = wholePart.Replace("\r", ""); //newline fix

                        // Native code receives a raw byte array, so the trailing NUL marks where
                        // the UTF-8 text ends.
                        var inputText = Encoding.UTF8.GetBytes(wholePart + "\0");
                        var src = Encoding.UTF8.GetBytes(sourceLanguageCode);
                        // A fresh buffer for each chunk keeps the previous chunk's output from
                        // carrying into this one.
                        var translationBuffer = new StringBuilder(_ctranslatorBufferSize, Int32.MaxValue); //number of bytes for translating text
                        var unknownWordsBuffer = new StringBuilder(_ctranslatorBufferSize, Int32.MaxValue);
                        // The first leg always runs in slot 1, using the library that matches how
                        // the pair was loaded.
                        if (_currentPair.IsLangPack2Used)
                        {
                            // This library gets no language or unknown-words buffer, so for these
                            // pairs unknownWordsBuffer stays empty and adds no entry.
                            res = TranslateWrapper.translateCylania(inputText, translationBuffer, 1, error);
                        }
                        else
                        {
                            res = translateCylania(inputText, src, translationBuffer, 1, error, unknownWordsBuffer);
                        }
                        if (res != 0) throw new TranslateException($"translation failed: {error}");
                        // Unknown words are logged against the first-leg languages, for example
                        // de→en in a pivot.
                        if (unknownWordsBuffer.ToString().Trim().Length > 0)
                        {
                            unknownWordsList.Add(new UnknownWords() { From = _currentPair.SourceLanguage, To = _currentPair.TargetLanguage, Words = unknownWordsBuffer.ToString().Trim() });
                        }

                        // The second leg runs for pivot pairs, and the first leg's output becomes
                        // its input.
                        if (_currentPair?.LinkedPair != null) //en-de, en-ru pair usage
                        {
                            // A new unknown-words buffer keeps first-leg words from being logged a
                            // second time under the second-leg languages.
                            unknownWordsBuffer = new StringBuilder(_ctranslatorBufferSize, Int32.MaxValue);
                            // The English intermediate is passed through ToUpperFirstLetter and
                            // NUL-terminated before it goes to slot 2. The output buffer is
                            // cleared so it can receive the final text.
                            inputText = Encoding.UTF8.GetBytes(translationBuffer.ToString().ToUpperFirstLetter() + "\0");
                            translationBuffer.Clear();
                            if (_currentPair.LinkedPair.IsLangPack2Used)
                            {
                                res = TranslateWrapper.translateCylania(inputText, translationBuffer, 2, error);
                            }
                            else
                            {
                                res = translateCylania(inputText, src, translationBuffer, 2, error, unknownWordsBuffer);
                            }
                            if (res != 0) throw new TranslateException($"translation failed: {error}");
                            if (unknownWordsBuffer.ToString().Trim().Length > 0)
                            {
                                unknownWordsList.Add(new UnknownWords() { From = _currentPair.LinkedPair.SourceLanguage, To = _currentPair.LinkedPair.TargetLanguage, Words = unknownWordsBuffer.ToString().Trim() });
                            }
                        }

                        // Puts back the line break that was removed before the native call.
                        if (newLine)
                        {
                            translatedTextBuilder.Append(Environment.NewLine);
                        }

                        string tempText = translationBuffer.ToString();
                        translatedTextBuilder.Append(tempText);
                        translationBuffer.Clear();
                    }

                    // Joins the translated chunks with no separator, so spacing between chunks
                    // depends on what the native output contains.
                    translatedText = translatedTextBuilder.ToString();
                    translatedTextBuilder.Clear();
                    // The buffers declared here are marshalled as Ansi. Turning the text back into
                    // bytes with the default code page and decoding those bytes as UTF-8 restores
                    // the UTF-8 the native code wrote.
                    var bytes = Encoding.Default.GetBytes(translatedText);
                    translatedText = Encoding.UTF8.GetString(bytes);
                    var spentTime = DateTime.Now - start;
                    var service = GSP.Get<IStorageService>();
                    // Unknown words are stored only when something was collected and a storage
                    // service is registered.
                    if (unknownWordsList.Count > 0 && service != null)
                    {
                        service.AddUnknownWords(unknownWordsList);
                    }
                }
                else
                {
                    // No direct pair and no English route exists, so the error type tells the
                    // caller to download a language file.
                    var models = string.Join(" ", _languagePairs.Select(x => x.ToString()));
                    Logger.Log.Warn($"{nameof(OpenNMTTranslationService)}.{nameof(Translate)} - Cannot find language pair [{sourceLanguageCode}] [{targetLanguageCode} {models}]");
                    throw new TranslateException("model files for these languages are not specified", null, TranslateError.DownloadLanguageFile);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex.Message, ex);
                // A TranslateException is rethrown unchanged so its error type reaches the caller,
                // and any other exception is wrapped with the original as inner.
                if (ex is TranslateException)
                {
                    throw;
                }
                throw new TranslateException(ex.Message, ex);
            }
            response.Result = translatedText;
            return response;
        }

        /// <summary>
        /// Translates each string in order, taking the lock once per item, so another caller's
        /// request can run between items. The translateLimit, rowCount and delayMsec parameters are
        /// not read here.
        /// </summary>
        public TranslateResponse TranslateArray(string[] textArray, string from, string to, int translateLimit, System.Threading.CancellationToken cancellationToken, int rowCount = 20, int delayMsec = 500)
        {
            TranslateResponse response = new TranslateResponse()
            {
                From = from,
                Source = textArray
            };

            var translatedStrings = new List<string>();
            if (textArray != null)
            {
                foreach (var text in textArray)
                {
                    // Cancellation is checked before each item, so items already translated are
                    // discarded when it fires.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    // Blank or null entries are copied through untouched and keep their position.
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        var translateResponse = Translate(text, from, to);
                        // A null Result adds nothing, so in that case the output array is shorter
                        // than the input.
                        if (translateResponse.Result != null)
                        {
                            var str = translateResponse.Result?.ToString();
                            // Leading and trailing "\n" are trimmed from the result unless the
                            // source itself ended with "\n".
                            if (!text.EndsWith("\n"))
                            {
                                str = str?.Trim('\n');
                            }
                            translatedStrings.Add(str);
                        }
                    }
                    else
                    {
                        translatedStrings.Add(text);
                    }
                }
            }
            response.Result = translatedStrings.ToArray();

            return response;
        }

        /// <summary>
        /// Writes a pair into languagePairs.xml and the in-memory list. It re-reads the file first
        /// so changes already on disk are kept, and a pair that fails IsValid is ignored.
        /// </summary>
        public void SaveLanguagePair(LanguagePair pair)
        {
            if (pair != null && pair.IsValid)
            {
                var doc = XDocument.Load(_pairsPath);

                var root = doc.Root;
                if (root != null)
                {
                    bool isSaved = false;
                    // Every element with the same source and target is updated, so duplicates in
                    // the file all receive the new values.
                    foreach (var pairElement in root.Descendants("languagePair"))
                    {
                        if (pairElement.Attribute("sourceLanguage").Value == pair.SourceLanguage && pairElement.Attribute("targetLanguage").Value == pair.TargetLanguage)
                        {
                            // Null paths are written as empty strings, so after a restart those
                            // optional properties load as "" rather than null.
                            var attributes = new Dictionary<string, string>()
                            {
                                ["exportModelDir"] = pair.ExportModelDir ?? string.Empty,
                                ["fromSpmModel"] = pair.FromSpmModel ?? string.Empty,
                                ["toSpmModel"] = pair.ToSpmModel ?? string.Empty,
                                ["model"] = pair.ModelPath ?? string.Empty,
                                ["ptTablePath"] = pair.PtTablePath ?? string.Empty,
                        };
                            foreach (var item in attributes.Keys)
                            {
                                var attr = pairElement.Attribute(item);
                                if (attr == null)
                                {
                                    attr = new XAttribute(item, attributes[item]);
                                    pairElement.Add(attr);
                                }
                                else
                                {
                                    attr.Value = attributes[item];
                                }
                            }
                            isSaved = true;
                        }
                    }

                    // Appends a new element only when no existing element matched the codes.
                    if (!isSaved)
                    {
                        var element = new XElement("languagePair",
                            new XAttribute("sourceLanguage", pair.SourceLanguage),
                            new XAttribute("targetLanguage", pair.TargetLanguage),
                            new XAttribute("exportModelDir", pair.ExportModelDir ?? string.Empty),
                            new XAttribute("fromSpmModel", pair.FromSpmModel ?? string.Empty),
                            new XAttribute("toSpmModel", pair.ToSpmModel ?? string.Empty),
                            new XAttribute("model", pair.ModelPath ?? string.Empty),
                            new XAttribute("ptTablePath", pair.PtTablePath ?? string.Empty)
                        );
                        root.Add(element);
                    }
                }

                var text = doc.ToString();
                // Rewrites the whole file from the updated document.
                File.WriteAllText(_pairsPath, text);

                // List.Contains uses the type's equality, so a matching entry already in the list
                // is not added again.
                if (!_languagePairs.Contains(pair))
                {
                    _languagePairs.Add(pair);
                }
            }
        }

        /// <summary>
        /// Passes the request to whatever IDictionaryService GSP returns, and returns null when
        /// none is registered.
        /// </summary>
        public LexicalMeaningResponse GetLexicalMeaning(string word, string fromCode, string toCode)
        {
            var service = GSP.Get<IDictionaryService>();
            return service?.GetLexicalMeaning(word, fromCode, toCode);
        }

        public SentencesByWordResponse GetSentencesByWord(string word, string fromCode, string toCode)
        {
            var service = GSP.Get<IDictionaryService>();
            return service?.GetSentencesByWord(word, fromCode, toCode);
        }

        public IEnumerable GetWordDictionary(string word, string langCode)
        {
            var service = GSP.Get<IDictionaryService>();
            return service?.GetWordDictionary(word, langCode);
        }

        /// <summary>
        /// Checks only the in-memory list for an exact pair. This includes pivot pairs built
        /// earlier in the session, and the model files are not checked.
        /// </summary>
        public bool CheckModelsExists(string sourceLanguageCode, string targetLanguageCode)
        {
            var pair = _languagePairs?.FirstOrDefault(p => p.SourceLanguage == sourceLanguageCode && p.TargetLanguage == targetLanguageCode);
            return pair != null;
        }

        /// <summary>
        /// Passes image translation to the registered offline image service, and returns null when
        /// none is registered.
        /// </summary>
        public TranslatedImage TranslateImage(string filePath, string fromCode, string toCode)
        {
            var service = GSP.Get<IImageOfflineTranslationService>();
            return service?.TranslateImage(filePath, fromCode, toCode);
        }

        /// <summary>
        /// Closes slots 1 and 2 in both native libraries whatever was loaded. Return codes are
        /// ignored and any exception is logged rather than thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                var error = new StringBuilder(1000, Int32.MaxValue);
                var res = closeCylania(1, error);
                res = closeCylania(2, error);
                res = TranslateWrapper.closeCylania(1, error);
                res = TranslateWrapper.closeCylania(2, error);
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex.Message, ex);
            }
        }

        /// <summary>
        /// Makes the given pair the loaded one. It closes the current pair's slots with the library
        /// that loaded them, then initializes slot 1 and the optional slot 2 for the new pair. A
        /// null pair or one that fails IsValid returns with nothing changed.
        /// </summary>
        private void SetCurrentPair(LanguagePair pair, bool forceReload = false)
        {
            if (pair != null && pair.IsValid)
            {
                // If this is the current pair and forceReload is off - just do nothing
                // Otherwise we load new data (even if forceReload is off) 
                if (!ReferenceEquals(_currentPair, pair) || forceReload)
                {
                    // Both the pair and its linked second leg must have their model files present
                    // before anything is closed.
                    if (pair.CheckFilesExisted() && (pair.LinkedPair == null || pair.LinkedPair.CheckFilesExisted()))
                    {
                        if (pair.IsLangPack2Used)
                        {
                            // The required library files are checked by relative path, that is,
                            // against the process's working directory.
                            if (File.Exists("Cylania_C_Translator_Lib.dll") && File.Exists("tensorflow.dll") && File.Exists("sentencepiece.dll"))
                            {
                                try
                                {
                                    var start = DateTime.Now;
                                    int res = -1;
                                    var error = new StringBuilder(1000, Int32.MaxValue);
                                    if (_currentPair!=null)
                                    {
                                        // Each old slot is closed with the library that matches
                                        // how it was loaded, which may differ from the new pair's
                                        // library.
                                        res = _currentPair.IsLangPack2Used ? TranslateWrapper.closeCylania(1, error) : closeCylania(1, error);
                                        if (_currentPair.LinkedPair != null)
                                        {
                                            res = _currentPair.LinkedPair.IsLangPack2Used ? TranslateWrapper.closeCylania(2, error) : closeCylania(2, error);
                                        }
                                    }

                                    // Slot 1 loads an exported model directory and two
                                    // SentencePiece models rather than a model and phrase table.
                                    res = TranslateWrapper.initCylania(pair.ExportModelDir, pair.FromSpmModel, pair.ToSpmModel, 1, error);
                                    if (res != 0) throw new TranslateException($"language model not loaded: {error}");
                                    if (pair.LinkedPair != null && pair.LinkedPair.IsValid)
                                    {
                                        // The second leg may use either library, chosen by its own
                                        // IsLangPack2Used.
                                        res = pair.LinkedPair.IsLangPack2Used ? TranslateWrapper.initCylania(pair.LinkedPair.ExportModelDir, pair.LinkedPair.FromSpmModel, pair.LinkedPair.ToSpmModel, 2, error) : initCylania(pair.LinkedPair.ModelPath, pair.LinkedPair.PtTablePath, BEAM_SEARCH, 2, error, 1);
                                        System.Console.WriteLine($"{DateTime.Now} init 2 code {res} error {error}");
                                        if (res != 0) throw new TranslateException($"language model not loaded: {error}");
                                    }

                                    var spentTime = DateTime.Now - start;
                                    // _currentPair is set only after every init returned 0.
                                    _currentPair = pair;
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log.Warn(ex.Message, ex);
                                    // The previous pair's slots may already be closed, so no pair counts as loaded.
                                    _currentPair = null;
                                    throw;
                                }
                            }
                            else
                            {
                                throw new TranslateException("translation library files (Cylania_C_Translator_Lib.dll, tensorflow.dll, sentencepiece.dll) not found");
                            }
                        }
                        else
                        {
                            // The legacy library path checks for its own DLL and the two runtime
                            // libraries it needs.
                            if (File.Exists("cylania_ctranslator.dll") && File.Exists("libgcc_s_dw2-1.dll") && File.Exists("libstdc++-6.dll"))
                            {
                                try
                                {
                                    var start = DateTime.Now;
                                    int res = -1;
                                    var error = new StringBuilder(1000, Int32.MaxValue);
                                    if (_currentPair != null)
                                    {
                                        res = _currentPair.IsLangPack2Used ? TranslateWrapper.closeCylania(1, error) : closeCylania(1, error);
                                        if (_currentPair.LinkedPair != null)
                                        {
                                            res = _currentPair.LinkedPair.IsLangPack2Used ? TranslateWrapper.closeCylania(2, error) : closeCylania(2, error);
                                        }
                                    }

                                    // Slot 1 loads the model and phrase table with BEAM_SEARCH,
                                    // and the final 1 is passed as showUnknown.
                                    res = initCylania(pair.ModelPath, pair.PtTablePath, BEAM_SEARCH, 1, error, 1);
                                    if (res != 0) throw new TranslateException($"language model not loaded: {error}");
                                    if (pair.LinkedPair != null && pair.LinkedPair.IsValid)
                                    {
                                        res = pair.LinkedPair.IsLangPack2Used ? TranslateWrapper.initCylania(pair.LinkedPair.ExportModelDir, pair.LinkedPair.FromSpmModel, pair.LinkedPair.ToSpmModel, 2, error) : initCylania(pair.LinkedPair.ModelPath, pair.LinkedPair.PtTablePath, BEAM_SEARCH, 2, error, 1);
                                        System.Console.WriteLine($"{DateTime.Now} init 2 code {res} error {error}");
                                        if (res != 0) throw new TranslateException($"language model not loaded: {error}");
                                    }

                                    var spentTime = DateTime.Now - start;
                                    _currentPair = pair;
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log.Warn(ex.Message, ex);
                                    // The previous pair's slots may already be closed, so no pair counts as loaded.
                                    _currentPair = null;
                                    throw;
                                }
                            }
                            else
                            {
                                throw new TranslateException("translation library files (cylania_ctranslator.dll, libgcc_s_dw2-1.dll, libstdc++-6.dll) not found");
                            }
                        }
                    }
                    else
                    {
                        // The files are missing, so the error type tells the caller to download
                        // the language again.
                        Logger.Log.Warn($"{nameof(OpenNMTTranslationService)}.{nameof(SetCurrentPair)} - Cannot find model files for language pair [{pair}]");
                        throw new TranslateException("language model files not found", null, TranslateError.DownloadLanguageFile);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a finished translator model download into two pairs, en→X and X→en, and saves
        /// both. Failed downloads, other model types and missing folders are ignored.
        /// </summary>
        private void Downloader_DownloadModelCompleted(object sender, DownloadModelCompletedArgs e)
        {
            if (e.Error == null && e.UserState is IDownloadItem item)
            {
                if (item.Type == ModelType.Translator && !string.IsNullOrEmpty(item.LocalPath) && Directory.Exists(item.LocalPath))
                {
                    var source = "en";
                    var target = item.Language.TwoLetterCode;
                    var pair1 = new LanguagePair() { SourceLanguage = source, TargetLanguage = target };
                    var pair2 = new LanguagePair() { SourceLanguage = target, TargetLanguage = source };
                    // A path containing "language_pack_2" means exported model directories. For
                    // target "de" this gives "<path>/en-de" with en.spm.model and de.spm.model
                    // inside, and "<path>/de-en" for the reverse.
                    if (item.LocalPath.Contains(LANGUAGEPACK2_TAG))
                    {
                        pair1.ExportModelDir = Path.Combine(item.LocalPath, $"{source}-{target}");
                        pair2.ExportModelDir = Path.Combine(item.LocalPath, $"{target}-{source}");
                        pair1.FromSpmModel = Path.Combine(pair1.ExportModelDir, $"{source}.spm.model");
                        pair2.FromSpmModel = Path.Combine(pair2.ExportModelDir, $"{target}.spm.model");
                        pair1.ToSpmModel = Path.Combine(pair1.ExportModelDir, $"{target}.spm.model");
                        pair2.ToSpmModel = Path.Combine(pair2.ExportModelDir, $"{source}.spm.model");

                    }
                    else
                    {
                        // Forward slashes are converted so enumeration works on a mixed-separator
                        // path.
                        var files = Directory.EnumerateFiles(item.LocalPath.Replace('/', Path.DirectorySeparatorChar));
                        foreach (var file in files)
                        {
                            // A file ending in the target code, such as "de.desktop.t7", belongs
                            // to en→de. A file ending in "en.desktop.t7" belongs to de→en. When
                            // several files match, the last one enumerated wins.
                            if (file.EndsWith($"{target}.desktop.t7"))
                            {
                                pair1.ModelPath = file;
                            }
                            if (file.EndsWith($"{target}.desktop.pt"))
                            {
                                pair1.PtTablePath = file;
                            }
                            if (file.EndsWith($"{source}.desktop.t7"))
                            {
                                pair2.ModelPath = file;
                            }
                            if (file.EndsWith($"{source}.desktop.pt"))
                            {
                                pair2.PtTablePath = file;
                            }
                        }
                    }

                    // Each pair is saved only if it passes IsValid, so a download missing some
                    // files can save one direction or none.
                    SaveLanguagePair(pair1);
                    SaveLanguagePair(pair2);
                }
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
