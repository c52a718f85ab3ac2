/*
 * Client for a remote translation backend and its accounts service, exposed as one object behind
 * IOnlineTranslationService, IModelDownloader and IActivationService. The network methods
 * generally open a fresh CustomWebClient, set an Authorization header, generate a reqId key, call
 * a URL built from SERVER_URL or ACCOUNTS_URL and deserialize the JSON with the shared serializer,
 * returning null, a default or a Result after logging. The static constructor fixes the cache file
 * paths before any instance exists. Model downloads run asynchronously, one DownloadWebClient per
 * item; the completion handler joins resumed parts, unpacks archives and records installs. Login
 * tokens live in ISettingsService.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Configuration;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Piwik.Tracker;
using Svg;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services;
using Evnelor.Translator.Services.Properties;

namespace Evnelor.Translator.Services
{
    /// <summary>
    /// The instance state is small: the per-item download clients, the shared serializer, a cached
    /// reflection handle for the culture region and the installed-model list. Everything else is
    /// static configuration resolved once per process, so instances share the same cache paths and
    /// endpoints.
    /// </summary>
    [SuppressMessage("ReSharper", "BitwiseOperatorOnEnumWithoutFlags")]
    public class CylaniaTranslationService : IOnlineTranslationService, IModelDownloader, IActivationService
    {
        #region Constants

        /// <summary>
        /// Sent as the platform query or form value on the translation, dictionary, speech,
        /// favourites and account requests, and also used by the model list request alongside its
        /// fixed type parameter.
        /// </summary>
        public const string PLATFORM_NAME = "windowsDesktop";
        private const string CHECK_SERVICE_AVAILABLE_URL = "https://api.backend.example/v2/api";

        /// <summary>
        /// Base for every translation, dictionary, speech, model and configuration endpoint below.
        /// It is read from the serverUrl app setting when present, otherwise the fallback is used;
        /// because every derived URL field is static readonly, they are all built once during type
        /// initialization and a changed setting takes effect only in a new process.
        /// </summary>
        internal static readonly string SERVER_URL = ConfigurationManager.AppSettings["serverUrl"] ?? "https://api.backend.example";
        /// <summary>
        /// Base for the favourites, authentication, serial check and receipt endpoints; it follows
        /// the same accountsUrl setting and fallback rule as SERVER_URL and is likewise fixed at
        /// type initialization.
        /// </summary>
        private static readonly string ACCOUNTS_URL = ConfigurationManager.AppSettings["accountsUrl"] ?? "https://accounts.example";
        /// <summary>
        /// Serves two roles: CheckServerAvailable only opens it as a reachability probe, while
        /// GetActualUtcTime parses its body for the server clock.
        /// </summary>
        private static readonly string TIME_URL = SERVER_URL + "/v2/api/v3/getActualTime";
        private static readonly string GET_LANGUAGES_URL = SERVER_URL + "/v2/api/v3/getLanguages";
        private static readonly string GET_LANGUAGE_MODELS_URL = SERVER_URL + "/v2/api/v3/languageModels?type=opennmt-desktop";
        private static readonly string TRANSLATE_URL = SERVER_URL + "/v2/api/v3/translate";
        private static readonly string GET_LEXICAL_MEANING_URL = SERVER_URL + "/v2/api/v3/getLexicalMeaning";
        private static readonly string GET_WORD_DICTIONARY_URL = SERVER_URL + "/v2/api/v3/wordDictionary";
        /// <summary>
        /// Prefix for static file downloads: DownloadItem appends a model's server path to it and
        /// TranslateImage appends the relative image path returned by the parse call, each followed
        /// by a reqId query value.
        /// </summary>
        private static readonly string LOAD_MODEL_FILE = SERVER_URL + "/v2/static/";
        /// <summary>
        /// Prefix for flag image downloads in LoadFlagImages, where the flag path plus ".png" is
        /// appended.
        /// </summary>
        private static readonly string LOAD_IMAGE_FILE = SERVER_URL + "/v2/";

        private static readonly string PARSE_IMAGE_URL = SERVER_URL + "/v2/api/v3/parseImage";

        private static readonly string TEXT_TO_SPEECH_URL = SERVER_URL + "/v2/api/v3/textToSpeech";
        private static readonly string SPEECHT_TO_TEXT_URL = SERVER_URL + "/v2/api/v3/speechToText";
        private static readonly string SEND_UNKNOWN_WORDS_URL = SERVER_URL + "/v2/api/v3/sendUnknownWords";
        private static readonly string CONVERT_DOCUMENT_URL = SERVER_URL + "/convertDocument";

        private static readonly string VERSION_UPDATE_URL = SERVER_URL + "/api/versionUpdate/getVersionUpdateForApp";
        private static readonly string NEWS_URL = SERVER_URL + "/api/news/getNewsForApp";
        private static readonly string SUGGEST_TRANSLATE_URL = SERVER_URL + "/v2/api/v3/feedBackDictionary";
        private static readonly string TRANSLATE_WEBPAGE_URL = SERVER_URL + "/translateWebpageAPI";

        private static readonly string GET_STORE_TOKEN_URL = SERVER_URL + "/v2/api/v3/getWindowsOneStoreToken";
        private static readonly string RECEIPT_URL = ACCOUNTS_URL + "/v2/api/purchases/verifyWindowsReceipt";
        private static readonly string GET_SENTENCES_BY_WORD_URL = SERVER_URL + "/v2/api/v3/getSentencesByWord";
        private static readonly string CROSS_PROMOTIONS_URL = SERVER_URL + "/api/crossPromotionTable/config";
        /// <summary>
        /// Authorization value sent only by VerifyWindowsReceipt.
        /// </summary>
        private const string BACKENSTER_H_NEW = "Basic YOUR_BASIC_CREDENTIALS";
        /// <summary>
        /// Authorization value sent with the translation, language, dictionary, speech, web page,
        /// suggestion, cross-promotion, store token and time requests.
        /// </summary>
        private const string BACKENSTER_H = "Bearer YOUR_BACKENSTER_TOKEN";

        /// <summary>
        /// Holds just the file name until the static constructor rewrites it to a full path in the
        /// user Resources folder; static field initializers run before the static constructor body,
        /// so Path.Combine there receives this bare name.
        /// </summary>
        internal static readonly string LANG_LIST_PATH = "lang_full_list.json";
        private static readonly string BACKENSTER_URL = SERVER_URL + "/api/app/config";
        /// <summary>
        /// Sent as the appKey form value by the config, cross-promotion, version update and news
        /// requests, none of which set an Authorization header except the cross-promotion call.
        /// </summary>
        private const string BACKENSTER_KEY = "YOUR_BACKENSTER_APP_KEY";
        /// <summary>
        /// Unlike the other resource paths, this one is rewritten into a CylaniaTranslator folder
        /// under the roaming application data folder rather than the user Resources folder.
        /// </summary>
        internal static readonly string BACKENSTER_PATH = "configuration.bcknst";        
        internal static readonly string MODELS_JSON_PATH = "models_full_list.json";
        /// <summary>
        /// Not seeded from embedded resources; the file exists only after SaveInstalledItems first
        /// writes it, and the instance constructor simply skips loading while it is absent.
        /// </summary>
        internal static readonly string INSTALLED_JSON_PATH = "installed_models.json";

        /// <summary>
        /// Culture languages the config, news, version and cross-promotion requests may send; any
        /// other two-letter culture name is replaced by "en" before the request.
        /// </summary>
        private static readonly string[] BackensterLangs = { "en", "ru", "de", "it", "es", "fr" };

        private static readonly string SERIAL_CHECK_URL = ACCOUNTS_URL + "/v2/api/serial/check";

        /// <summary>
        /// Evaluated on each access, so a UUID stored later by the settings service is picked up by
        /// subsequent requests; a null result falls back to the fixed string.
        /// </summary>
        private string AppUuid => GSP.Get<ISettingsService>().GetAppUuid() ?? "windowsDesktopUuid";

        /// <summary>
        /// Raised once per item when its download chain ends, whether by success, cancellation,
        /// pause, failure or an exception inside the completion handler.
        /// </summary>
        public event DownloadModelCompletedEventHandler DownloadModelCompleted;

        /// <summary>
        /// Raised from WebClient_DownloadProgressChanged with a percentage that already includes
        /// bytes received before a resume.
        /// </summary>
        public event DownloadModelProgressChangedEventHandler DownloadProgressChanged;

        private static readonly string FAVOUIRITE_URL = ACCOUNTS_URL + "/v2/api/user/favorite";
        private static readonly string FAVOUIRITES_URL = ACCOUNTS_URL + "/v2/api/user/favorites";
        private static readonly string TOKEN_URL = ACCOUNTS_URL + "/v2/api/auth/getGuestToken";
        private static readonly string REGISTER_URL = ACCOUNTS_URL + "/v2/api/auth/registration";
        private static readonly string RECOVER_PASSWORD_URL = ACCOUNTS_URL + "/v2/api/auth/password/forgot";
        private static readonly string LOGIN_URL = ACCOUNTS_URL + "/v2/api/auth/login";
        private static readonly string LOGOUT_URL = ACCOUNTS_URL + "/v2/api/auth/logout";

        private static readonly string USER_URL = ACCOUNTS_URL + "/v2/api/user";

        /// <summary>
        /// Authorization value for the account calls that need no user token: serial activation,
        /// registration, password recovery, login and guest token.
        /// </summary>
        private const string CYLANIA_H = "basic YOUR_BASIC_CREDENTIALS";

        #endregion

        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int Description, int ReservedValue);

        /// <summary>
        /// Maps each in-flight download item to its client; DownloadItem adds entries,
        /// PauseDownload and CancelDownload look them up, and the completion handler removes them,
        /// so an item absent here has no transfer to pause or cancel.
        /// </summary>
        private readonly Dictionary<IDownloadItem, DownloadWebClient> _downloadClients = new Dictionary<IDownloadItem, DownloadWebClient>();

        /// <summary>
        /// One serializer is shared by every method for both reading and writing JSON, so its
        /// MaxJsonLength setting from the constructor applies everywhere.
        /// </summary>
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        /// <summary>
        /// Non-public CultureInfo property fetched once by reflection in the constructor and read
        /// in GetLocalizedLanguages to get the RegionInfo of the current culture; if the lookup
        /// yields null, that method's general catch logs the resulting exception and returns null.
        /// </summary>
        private readonly PropertyInfo _regionProperty;

        /// <summary>
        /// Turns the current UI culture into an underscore form: CreateSpecificCulture maps a
        /// neutral name to a specific one, so "de" becomes something like "de-DE" and then "de_DE".
        /// Sent as the locale value by RegisterUser and Login.
        /// </summary>
        private string UiLocale => CultureInfo.CreateSpecificCulture(Thread.CurrentThread.CurrentUICulture.Name).Name.Replace('-', '_');

        /// <summary>
        /// Runs once before the first use of the type and prepares the on-disk layout every
        /// instance relies on: it creates the Resources folder, seeds the language and model lists
        /// from embedded resources when missing, and resolves all cache paths to absolute ones.
        /// </summary>
        static CylaniaTranslationService()
        {
            var cylaniaUserFolder = GSP.Get<ISettingsService>().GetCylaniaUserFolder();
            var resourceFolder = Path.Combine(cylaniaUserFolder, "Resources");
            if (!Directory.Exists(resourceFolder))
            {
                Directory.CreateDirectory(resourceFolder);
            }

            LANG_LIST_PATH = Path.Combine(resourceFolder, LANG_LIST_PATH);
            if (!File.Exists(LANG_LIST_PATH))
            {
                // Seeding means a first run without network still has a language list on disk;
                // GetLanguages later overwrites this file with the live response.
                File.WriteAllBytes(LANG_LIST_PATH, Resources.lang_full_list);
            }

            // Same pattern as the language list: path resolved first, then the embedded model list
            // is copied in only if no file exists, so a cached server response is never replaced
            // by the bundled one.
            MODELS_JSON_PATH = Path.Combine(resourceFolder, MODELS_JSON_PATH);
            if (!File.Exists(MODELS_JSON_PATH))
            {
                File.WriteAllBytes(MODELS_JSON_PATH, Resources.models_full_list);
            }

            // Only resolved here; the file is created by SaveInstalledItems.
            INSTALLED_JSON_PATH = Path.Combine(resourceFolder, INSTALLED_JSON_PATH);

            var backensterFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CylaniaTranslator");
            if (!Directory.Exists(backensterFolder))
            {
                Directory.CreateDirectory(backensterFolder);
            }

            // The config cache lives beside other roaming application data, so it is independent
            // of the user folder chosen in settings.
            BACKENSTER_PATH = Path.Combine(backensterFolder, BACKENSTER_PATH);

            // Raises the process-wide limit on simultaneous connections per host, which matters
            // because several model downloads, the background unknown-word upload and regular
            // requests can run against the same server at once.
            ServicePointManager.DefaultConnectionLimit = 100;
        }      

        /// <summary>
        /// The static constructor has already resolved INSTALLED_JSON_PATH by the time this runs,
        /// which the language guarantees for any instance constructor.
        /// </summary>
        public CylaniaTranslationService()
        {
            // Lifts the serializer's default length cap so large payloads such as the full
            // language and model lists deserialize instead of throwing.
            _serializer.MaxJsonLength = int.MaxValue;

            try
            {
                if (File.Exists(INSTALLED_JSON_PATH))
                {
                    var json = File.ReadAllText(INSTALLED_JSON_PATH);
                    // Replaces the empty list set by the field initializer; if the file is
                    // unreadable or deserializes to null, the exception is logged and the empty
                    // list stays, so the service still starts with no installed items.
                    _installedItems = _serializer.Deserialize<InstalledItem[]>(json).ToList();
                }
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
            }

            // Registers this instance with GSP under each of its three interfaces, so other
            // components obtain it from there rather than holding a reference.
            GSP.Add<IOnlineTranslationService>(this);
            GSP.Add<IModelDownloader>(this);
            GSP.Add<IActivationService>(this);

            var t = typeof(CultureInfo);
            _regionProperty = t.GetProperty("Region", BindingFlags.Instance | BindingFlags.NonPublic);
        }

        #region Interface Members

        /// <summary>
        /// Returns the language list merged with model availability and offline speech flags, or
        /// null when the server cannot be reached or a TranslateWebException occurs. Any other
        /// failure, including an error field in either response, is logged and surfaced as a
        /// TranslateException.
        /// </summary>
        public List<Language> GetLanguages()
        {
            List<Language> languages = null;
            try
            {
                if (!CheckServerAvailable())
                {
                    return null;
                }

                // One key serves both requests in this method: it goes into the language query
                // string and the model form values and is handed to each client call.
                var key = CryptoHelper.GenerateKey();
                var url = $"{GET_LANGUAGES_URL}?platform={PLATFORM_NAME}&uuid={AppUuid}&reqId={key}";
                string langResponse;
                string modelResponse;
                
                using (var webClient = new CustomWebClient())
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Set("Authorization", BACKENSTER_H);

                    langResponse = webClient.DownloadString(url, key);
                    // The model request reuses the same client and its Authorization header; the
                    // URL already contains a query, so platform and uuid are appended with "&".
                    url = $"{GET_LANGUAGE_MODELS_URL}&platform={PLATFORM_NAME}&uuid={AppUuid}";
                    var values = new NameValueCollection
                    {
                        {"version", "2"},
                        {"platform", PLATFORM_NAME},
                        {"reqId", key}
                    };

                    modelResponse = webClient.UploadValues(url, key, "POST", values, Encoding.UTF8);
                }
                
                var glr = _serializer.Deserialize<GetLanguagesResponse>(langResponse);
                var lmr = _serializer.Deserialize<LanguageModelsResponse>(modelResponse);
                if (glr.Err == null && lmr.Err == null)
                {
                    // ConvertToLanguages receives the model list and the installed items, so each
                    // language reflects what is available and what is already on disk.
                    languages = glr.ConvertToLanguages(lmr, _installedItems);

                    var offlineRecognitionLangs = SpeechHelper.GetOfflineRecognitionLangs();
                    var offlineSynthesizerLangs = SpeechHelper.GetOfflineSynthesizerLangs();
                    foreach (var l in languages)
                    {
                        if (!string.IsNullOrWhiteSpace(l.TwoLetterCode))
                        {
                            // Only the primary subtag is compared with the offline speech lists,
                            // so "zh-CN" is checked as "zh" and "en" stays "en".
                            var split = l.TwoLetterCode.Split('-');
                            var lang = split[0];
                            if (offlineRecognitionLangs.Contains(lang))
                            {
                                l.CanRecognizeSpeechOffline = true;
                            }

                            if (offlineSynthesizerLangs.Contains(lang))
                            {
                                l.CanProduceVoiceOffline = true;
                            }
                        }
                    }

                    // Both raw responses are cached only after both were error-free and converted,
                    // so the seeded or previous files are never replaced with an error payload.
                    File.WriteAllText(LANG_LIST_PATH, langResponse);
                    File.WriteAllText(MODELS_JSON_PATH, modelResponse);
                }
                else
                {
                    // Both error texts go into one message separated by a newline; one of them may
                    // be empty when only the other response failed.
                    throw new TranslateException($"{glr.Err}\n{lmr.Err}");
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                // Reached by the error-field exception above as well as by parse or I/O failures,
                // so callers see a TranslateException wrapping the original.
                Logger.Log.Error(exception.Message, exception);
                throw new TranslateException(exception.Message, exception);
            }

            return languages;
        }

        /// <summary>
        /// Fetches the full language list with names localized for the current culture and region;
        /// no model data or installed items are merged, and every failure leaves the result null
        /// instead of throwing.
        /// </summary>
        public List<Language> GetLocalizedLanguages()
        {
            List<Language> languages = null;
            try
            {
                string langResponse;

                using (var webClient = new CustomWebClient())
                {
                    var key = CryptoHelper.GenerateKey();
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Set("Authorization", BACKENSTER_H);

                    var ci = Thread.CurrentThread.CurrentCulture;

                    // The region comes from the culture's non-public Region property; with a
                    // culture of "de-DE" the code sent becomes "de_DE".
                    var tag = (RegionInfo) _regionProperty.GetValue(ci);
                    var ucode = ci.TwoLetterISOLanguageName + "_" + tag.TwoLetterISORegionName;

                    var url = $"{GET_LANGUAGES_URL}?platform={PLATFORM_NAME}&all=true&code={ucode}&uuid={AppUuid}&reqId={key}";
                    langResponse = webClient.DownloadString(url, key);
                }

                var glr = _serializer.Deserialize<GetLanguagesResponse>(langResponse);

                if (glr.Err == null)
                {
                    // Passing null for both the model response and installed items means
                    // availability and install state are not filled in for these entries.
                    languages = glr.ConvertToLanguages(null, null).ToList();
                }
                else
                {
                    throw new TranslateException(glr.Err ?? "");
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
            }

            return languages;
        }

        /// <summary>
        /// Translates one text. Blank text or equal language codes return the input unchanged
        /// without a request; an unreachable server returns null; server errors and other failures
        /// are raised as TranslateException.
        /// </summary>
        public TranslateResponse Translate(string text, string sourceLanguageCode, string targetLanguageCode)
        {
            var translateResponse = new TranslateResponse
            {
                Result = text
            };
            // The prepared response carries the original text as Result, so the early exit still
            // gives callers a usable value.
            if (string.IsNullOrWhiteSpace(text) || sourceLanguageCode == targetLanguageCode)
            {
                return translateResponse;
            }

            try
            {
                if (!CheckServerAvailable())
                {
                    return null;
                }

                // Pending unknown words are flushed on a background thread each time a translation
                // goes out, so the translation itself does not wait for that upload. The thread
                // copies the caller's cultures so any culture-dependent formatting matches the UI
                // thread.
                new Thread(() =>
                {
                    var storageService = GSP.Get<IStorageService>();
                    var uws = storageService?.GetUnknownWords();
                    if (uws != null && uws.Any())
                    {
                        // Each stored entry holds space-separated words; they are split into one
                        // request per word paired with the entry's target language, and the stored
                        // list is cleared only after SendUnknownWords returns, which itself
                        // swallows failures.
                        var arr = uws.SelectMany(uw =>
                        {
                            var words = uw.Words.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            return words.Select(w => new UnknownWordRequest { word = w, to = uw.To });
                        }).Distinct().ToArray();
                        SendUnknownWords(arr);
                        storageService.ClearUnknownWords();
                    }
                })
                {
                    IsBackground = true,
                    Name = "SendUnknownWords Thread",
                    CurrentCulture = Thread.CurrentThread.CurrentCulture,
                    CurrentUICulture = Thread.CurrentThread.CurrentUICulture
                }.Start();

                using (var webClient = new CustomWebClient())
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Set("Authorization", BACKENSTER_H);

                    var key = CryptoHelper.GenerateKey();
                    var values = new NameValueCollection
                    {
                        {"paid", "1"},
                        {"platform", PLATFORM_NAME},
                        {"key", "11111111"},
                        {"to", targetLanguageCode ?? ""},
                        {"text", text.Trim()},
                        {"reqId", key}
                    };
                    // The source language is sent only when given, leaving detection to the server
                    // otherwise; the text itself is trimmed before sending.
                    if (!string.IsNullOrWhiteSpace(sourceLanguageCode))
                        values.Add("from", sourceLanguageCode ?? "");
                    var response = webClient.UploadValues($"{TRANSLATE_URL}?platform={PLATFORM_NAME}&uuid={AppUuid}", key, "POST", values,
                        System.Text.Encoding.UTF8);
                    translateResponse = _serializer.Deserialize<TranslateResponse>(response);
                    // An error response becomes one message that also carries any partial result
                    // and the translator name when present.
                    if (translateResponse?.Err != null)
                    {
                        var errText = translateResponse.Err;
                        if (translateResponse.Result != null)
                        {
                            errText += $", result: {translateResponse.Result}";
                        }

                        if (!string.IsNullOrWhiteSpace(translateResponse.Translator))
                        {
                            errText += ", translator: " + translateResponse.Translator;
                        }

                        throw new TranslateException(errText);
                    }

                    // An empty translation without an error is not treated as a failure; it is
                    // only reported to analytics and the response is still returned.
                    if (string.IsNullOrWhiteSpace(translateResponse?.TranslatedText))
                    {
                        GSP.Get<IAnalyticsService>()?.RecordLogicError("Empty translate response");
                    }
                }
            }
            catch (TranslateWebException exception)
            {
                // Web errors are rethrown as TranslateException without logging, while other
                // failures are logged and recorded first.
                throw new TranslateException(exception.Message, exception);
            }
            catch (Exception exception)
            {
                Logger.Log.Error(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
                throw new TranslateException(exception.Message, exception);
            }

            return translateResponse;
        }

        /// <summary>
        /// Translates rows in batches of at most rowCount, stopping real requests once the running
        /// character total passes translateLimit; rows beyond the limit, and rows of any failed
        /// batch, are returned untranslated in their original positions. Cancellation is checked
        /// between batches and throws OperationCanceledException.
        /// </summary>
        public TranslateResponse TranslateArray(string[] textArray, string from, string to, int translateLimit, CancellationToken cancellationToken, int rowCount = 20, int delayMsec = 50)
        {
            // Source and Result both start as the input array, which is what an empty input or
            // equal languages return.
            var translateResponse = new TranslateResponse
            {
                From = from,
                Source = (object) textArray,
                Result = (object) textArray
            };
            var result = new List<object>();
            var transliteration = new List<object>();
            if ((textArray == null || textArray.Length == 0) || from == to)
            {
                return translateResponse;
            }

            // A mutable copy is consumed from the front, so the output order follows the input
            // order batch by batch.
            var remainingTextList = textArray.ToList();
            TranslateResponse response = null;
            // Two minutes per request, since a batch of rows can take much longer than a single
            // text.
            var timeout = 120000;
            using (var webClient = new CustomWebClient(timeout))
            {
                webClient.Encoding = Encoding.UTF8;
                webClient.Headers.Set("Authorization", BACKENSTER_H);
                var values = new Dictionary<string, object>
                {
                    ["platform"] = PLATFORM_NAME,
                    ["to"] = to ?? ""
                };
                if (!string.IsNullOrWhiteSpace(from))
                    values.Add("from", from ?? "");
                var currentLength = 0;
                // Worked example with translateLimit 100 and rows of length 40, 50 and 30: the
                // first pass adds 40 and 50, reaches 120 on the third row and stops, sending two
                // rows; the next pass sees 120 at or above the limit and returns the third row
                // untouched.
                while (remainingTextList.Count > 0)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    response = null;

                    try
                    {
                        // The batch is taken before the request so that the over-limit branch can
                        // return exactly these rows as they are.
                        var remainingTextArray = remainingTextList.Take(rowCount).ToArray();

                        if (currentLength < translateLimit)
                        {
                            webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                            // Response headers from the previous batch are cleared before the
                            // client is reused.
                            webClient.ResponseHeaders?.Clear();

                            var list = new List<string>();
                            // currentLength keeps the row that crossed the limit, so every later
                            // pass takes the untranslated branch. If the very first row alone is
                            // over the limit, the batch is empty and the request is sent with no
                            // text.
                            for (var i = 0; i < Math.Min(rowCount, remainingTextArray.Length); i++)
                            {
                                currentLength += remainingTextArray[i].Length;
                                if (currentLength > translateLimit)
                                {
                                    break;
                                }
                                list.Add(remainingTextArray[i]);
                            }

                            var key = CryptoHelper.GenerateKey();

                            values["reqId"] = key;
                            values["text"] = list.ToArray();

                            var jsonData = _serializer.Serialize(values);

                            // Rows are removed before the request is sent, so a failed request
                            // does not retry them; the catch below only logs and the fallback
                            // returns them untranslated.
                            if (remainingTextList.Count >= list.Count)
                            {
                                remainingTextList.RemoveRange(0, list.Count);
                            }
                            else
                            {
                                remainingTextList.Clear();
                            }

                            var jsonResponse = webClient.UploadString($"{TRANSLATE_URL}?platform={PLATFORM_NAME}&uuid={AppUuid}", key, jsonData);
                            response = _serializer.Deserialize<TranslateResponse>(jsonResponse);
                        }
                        else
                        {
                            // No request is made here; storing the rows in values lets the
                            // fallback below append them unchanged.
                            values["text"] = remainingTextArray;

                            if (remainingTextList.Count >= rowCount)
                            {
                                remainingTextList.RemoveRange(0, rowCount);
                            }
                            else
                            {
                                remainingTextList.Clear();
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.Log.Warn($"Translate error. {exception.Message}", exception);
                    }

                    // Metadata from the first batch that supplies it is kept, and later batches
                    // fill only fields still blank, while CacheUse accumulates across all batches.
                    if ((object[])response?.TranslatedArray != null)
                    {
                        result.AddRange((object[])response.TranslatedArray);
                        if (string.IsNullOrWhiteSpace(translateResponse.From))
                        {
                            translateResponse.From = response.From;
                        }

                        if (string.IsNullOrWhiteSpace(translateResponse.Translator))
                        {
                            translateResponse.Translator = response.Translator;
                        }

                        if (string.IsNullOrWhiteSpace(translateResponse.TranslatorLink))
                        {
                            translateResponse.TranslatorLink = response.TranslatorLink;
                        }

                        if (string.IsNullOrWhiteSpace(translateResponse.Err))
                        {
                            translateResponse.Err = response.Err;
                        }

                        translateResponse.CacheUse += response.CacheUse;
                        if (response.TargetTransliteration is object[] arr)
                        {
                            transliteration.AddRange(arr);
                        }
                    }
                    else
                    {
                        // Appends whatever rows were last placed in values, the batch just sent or
                        // the untranslated rows, so the output length stays equal to the input
                        // length.
                        result.AddRange((string[])values["text"]);
                    }
                    // A short pause between batches spaces out requests to the server.
                    Thread.Sleep(delayMsec);
                }

                // Transliterations are collected only from batches that returned them, so this
                // array can be shorter than Result.
                translateResponse.Result = result.ToArray();
                translateResponse.TargetTransliteration = transliteration.ToArray();
            }

            return translateResponse;
        }

        /// <summary>
        /// Uploads the document through TranslateDocumentClient, then downloads the translated file
        /// into the temp folder and returns its path. Cancellation yields a canceled Result, web
        /// errors a failure with their message, and any other exception a logged failure.
        /// </summary>
        public async Task<Result<string>> TranslateDocument(string filePath, string sourceCode, string targetCode, int translateLimit, Action<string, int?> progressCallback, CancellationToken cancellationToken)
        {
            try
            {
                var sendFileResult = await TranslateDocumentClient.SendFileData(filePath, sourceCode, targetCode, translateLimit, progressCallback, cancellationToken);

                if (!sendFileResult.IsSuccessful)
                {
                    return sendFileResult;
                }

                // The upload result has the form "[UUID]/[FILENAME]"; only the part after the
                // first slash is used in the download URL.
                var finalPath = sendFileResult.Value.Split('/')[1]; // [UUID]/[FILENAME]
                var reqId = CryptoHelper.GenerateKey();
                var url = $"{SERVER_URL}/parseDocumentStatic/{finalPath}?reqId={reqId}";
                var fileName = Path.GetFileNameWithoutExtension(filePath);
                var extension = Path.GetExtension(filePath);
                var unixMilliseconds = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                // Source and target codes plus the current Unix milliseconds go into the name, so
                // repeated translations of one file produce separate outputs.
                var savePath = Path.Combine(GSP.Get<ISettingsService>().GetTempFolder(), $"{fileName}_{sourceCode}_{targetCode}_{unixMilliseconds}{extension}");

                using (var downloadClient = new CustomWebClient())
                {
                    // Download progress is reported through the same callback as upload progress,
                    // labelled "downloading".
                    downloadClient.DownloadProgressChanged += (o, e) => OnDownloadProgressChanged(progressCallback, e);
                    await downloadClient.DownloadFileTaskAsync(url, reqId, savePath);
                }

                // A null stage and null percentage signal the end of progress reporting to the
                // caller.
                progressCallback?.Invoke(null, null);
                return Result.Success(savePath);
            }
            catch (TranslateWebException ex)
            {
                return Result<string>.Failure(ex.Message);
            }
            catch (OperationCanceledException ex)
            {
                Logger.Log.Info(ex.Message, ex);
                GSP.Get<IAnalyticsService>()?.RecordException(ex);
                return Result<string>.Canceled();
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex.Message, ex);
                GSP.Get<IAnalyticsService>()?.RecordException(ex);
                return Result<string>.Failure(ex);
            }
        }

        /// <summary>
        /// Maps download progress to a percentage, or null when the total size is unknown; 250 of
        /// 1,000 bytes gives 25. The 100L multiplier keeps the product in long arithmetic for large
        /// files.
        /// </summary>
        private void OnDownloadProgressChanged(Action<string, int?> progressCallback, DownloadProgressChangedEventArgs e)
        {
            var percentage = e.TotalBytesToReceive <= 0 ? (int?)null : (int) (100L * e.BytesReceived / e.TotalBytesToReceive);
            progressCallback.Invoke("downloading", percentage);
        }

        /// <summary>
        /// Sends an image for server-side text recognition and translation, downloads the rendered
        /// result into the temp Images folder and returns it with FilePath set. Any failure leaves
        /// the return value null or without FilePath, since errors are only logged.
        /// </summary>
        public TranslatedImage TranslateImage(string filePath, string fromCode, string toCode)
        {
            TranslatedImage translatedImage = null;
            try
            {
                byte[] data;
                // The whole file is read into memory because FileUploader takes a byte array; it
                // is always sent as a JPEG part regardless of the source format.
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    data = new byte[fs.Length];
                    fs.Read(data, 0, data.Length);
                    fs.Close();
                }
                

                var parameters = new Dictionary<string, object>
                {
                    { "from", fromCode == "auto-detection" ? null : fromCode },
                    { "to", toCode },
                    { "reqId", CryptoHelper.GenerateKey() }
                };

                // The form part name and type are fixed; the server receives the bytes under the
                // name "recognition_image.jpg" even for PNG input.
                parameters.Add("file", new FileUploader.FileParameter(data, "recognition_image.jpg", "image/jpeg"));

                var user_agent = "fakeUserAgent";
                var uploadResponse = FileUploader.MultipartFormDataPost($"{PARSE_IMAGE_URL}?platform={PLATFORM_NAME}&uuid={AppUuid}", user_agent, parameters);

                using (var readStream = new StreamReader(uploadResponse.GetResponseStream()))
                {
                    var response = readStream.ReadToEnd();
                    uploadResponse.Close();

                    translatedImage = _serializer.Deserialize<TranslatedImage>(response);

                    if (translatedImage != null && translatedImage.Err == null)
                    {
                        var key = CryptoHelper.GenerateKey();
                        // The server returns a relative path to the rendered image, which is
                        // fetched from the static file prefix.
                        var url = LOAD_MODEL_FILE + translatedImage.Result + "?reqId=" + key;
                        var imgFolder = Path.Combine(GSP.Get<ISettingsService>().GetTempFolder(), "Images");
                        if (!Directory.Exists(imgFolder))
                        {
                            Directory.CreateDirectory(imgFolder);
                        }

                        // CombineWithinFolder rejects a returned path that would resolve outside
                        // the Images folder, and the directory for nested paths is created next.
                        var savePath = CombineWithinFolder(imgFolder, translatedImage.Result);
                        Directory.CreateDirectory(Path.GetDirectoryName(savePath));

                        using (var webClient = new CustomWebClient())
                        {
                            webClient.DownloadFile(new Uri(url), key, savePath);
                        }

                        // An SVG result is rendered to a PNG beside it, and FilePath then points
                        // at the PNG; the downloaded SVG stays on disk.
                        if (Path.GetExtension(savePath).ToLowerInvariant().Contains("svg"))
                        {
                            var document = SvgDocument.Open(savePath);

                            savePath = Path.ChangeExtension(savePath, ".png");

                            using (var bitmap = document.Draw())
                            {
                                bitmap.Save(savePath, ImageFormat.Png);
                            }
                        }

                        translatedImage.FilePath = savePath;
                    }
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }

            return translatedImage;
        }

        /// <summary>
        /// Uploads WAV audio for recognition and returns the recognized text, or null when the
        /// request or parsing fails; failures are only logged.
        /// </summary>
        public string GetTextFromSpeech(byte[] data, string languageCode)
        {
            string result = null;
            try
            {
                var parameters = new Dictionary<string, object>
                {
                    { "lang", languageCode },
                    { "file", new FileUploader.FileParameter(data, "audio.wav", "audio/wav") },
                    { "reqId", CryptoHelper.GenerateKey() }
                };

                var user_agent = "fakeUserAgent";
                var uploadResponse = FileUploader.MultipartFormDataPost($"{SPEECHT_TO_TEXT_URL}?platform={PLATFORM_NAME}&uuid={AppUuid}", user_agent, parameters);

                using (var readStream = new StreamReader(uploadResponse.GetResponseStream()))
                {
                    var response = readStream.ReadToEnd();
                    uploadResponse.Close();

                    var speechToTextResult = _serializer.Deserialize<StringResponse>(response);
                    result = speechToTextResult.Result;
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }

            return result;
        }

        /// <summary>
        /// The work runs synchronously on the caller's thread and the result is wrapped with
        /// Task.FromResult, so awaiting it does not move the request off that thread. Failures give
        /// a null result.
        /// </summary>
        public Task<TranslateUrlResponse> TranslateWebPage(string url, string from, string to, int limit)
        {
            TranslateUrlResponse translateUrlResponse = null;
            try
            {
                using (var webClient = new CustomWebClient(60000))
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Set("Authorization", BACKENSTER_H);
                    var key = CryptoHelper.GenerateKey();
                    var values = new NameValueCollection
                    {
                        {"url", url},
                        {"to", to},
                        {"character_limit", limit.ToString()},
                        {"platform", PLATFORM_NAME},
                        {"uuid", GSP.Get<ISettingsService>()?.GetAppUuid() ?? "windowsDesktopUuid"},
                        {"reqId", key}
                    };
                    if (!string.IsNullOrWhiteSpace(from))
                        values.Add("from", from ?? "");
                    var translateUrl = $"{TRANSLATE_WEBPAGE_URL}?platform={PLATFORM_NAME}&uuid={AppUuid}";
                    var response = webClient.UploadValues(translateUrl, key, "POST", values, System.Text.Encoding.UTF8);
                    translateUrlResponse = _serializer.Deserialize<TranslateUrlResponse>(response);
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }

            // The task is already completed when returned.
            return Task.FromResult(translateUrlResponse);
        }

        /// <exception cref="TranslateException">if fails</exception>
        public SentencesByWordResponse GetSentencesByWord(string word, string fromCode, string toCode)
        {
            // Single-character and empty words return null without a request; an unreachable
            // server also returns null, while every other failure, including web errors, is raised
            // as TranslateException.
            if(string.IsNullOrEmpty(word) || word.Length <= 1)
                return null;

            SentencesByWordResponse sentencesByWordResponse;
            try
            {
                if (!CheckServerAvailable())
                    return null;

                using (var webClient = new CustomWebClient())
                {
                    var key = CryptoHelper.GenerateKey();
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Set("Authorization", BACKENSTER_H);
                    var url = $"{GET_SENTENCES_BY_WORD_URL}?from={fromCode}&to={toCode}&word={Uri.EscapeDataString(word)}&platform={PLATFORM_NAME}&uuid={AppUuid}&reqId={key}";

                    var response = webClient.DownloadString(url, key);
                    sentencesByWordResponse = _serializer.Deserialize<SentencesByWordResponse>(response);
                    if (sentencesByWordResponse.Err != null)
                    {
                        var err = sentencesByWordResponse.Err;
                        throw new TranslateException(err);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log.Error(exception.Message, exception);
                throw new TranslateException(exception.Message, exception);
            }

            return sentencesByWordResponse;
        }

        /// <exception cref="TranslateException">if fails</exception>
        public LexicalMeaningResponse GetLexicalMeaning(string word, string fromCode, string toCode)
        {
            // A source of "auto-detection" is sent as null so the server detects the language;
            // unreachable server gives null and all other failures surface as TranslateException.
            LexicalMeaningResponse lexicalMeaningResponse;
            try
            {
                if (!CheckServerAvailable())
                {
                    return null;
                }


                using (var webClient = new CustomWebClient())
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Set("Authorization", BACKENSTER_H);
                    var key = CryptoHelper.GenerateKey();
                    var values = new NameValueCollection
                    {
                        {"word", word},
                        {"from", fromCode == "auto-detection" ? null : fromCode},
                        {"to", toCode},
                        {"platform", PLATFORM_NAME},
                        {"reqId", key}
                    };
                    var response = webClient.UploadValues($"{GET_LEXICAL_MEANING_URL}?platform={PLATFORM_NAME}&uuid={AppUuid}", key, "POST", values, Encoding.UTF8);
                    lexicalMeaningResponse = _serializer.Deserialize<LexicalMeaningResponse>(response);
                    if (lexicalMeaningResponse.Err != null)
                    {
                        var err = lexicalMeaningResponse.Err;
                        throw new TranslateException(err ?? "");
                    }
                }
            }
            catch (TranslateWebException exception)
            {
                throw new TranslateException(exception.Message, exception);
            }
            catch (Exception exception)
            {
                Logger.Log.Error(exception.Message, exception);
                throw new TranslateException(exception.Message, exception);
            }

            return lexicalMeaningResponse;
        }

        /// <exception cref="TranslateException">if fails</exception>
        public IEnumerable GetWordDictionary(string word, string langCode)
        {
            // Words shorter than three characters return null without a request. The response is
            // read as a loose dictionary, so the result is whatever enumerable the "result" key
            // holds, or null when absent.
            if(string.IsNullOrEmpty(word) || word.Length < 3)
                return null;

            IEnumerable results = null;
            try
            {
                if (!CheckServerAvailable())
                {
                    return null;
                }

                using (var webClient = new CustomWebClient())
                {
                    var key = CryptoHelper.GenerateKey();
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Set("Authorization", BACKENSTER_H);
                    var url = $"{GET_WORD_DICTIONARY_URL}?platform={PLATFORM_NAME}&text={Uri.EscapeDataString(word)}&lang={langCode}&uuid={AppUuid}&reqId={key}";

                    var response = webClient.DownloadString(url, key);
                    var dict = _serializer.Deserialize<Dictionary<string, object>>(response);
                    
                    if (dict != null)
                    {
                        // A non-null "err" value is turned into a TranslateException, which the
                        // general catch below wraps again.
                        if (dict.ContainsKey("err") && dict["err"] != null)
                        {
                            var err = dict["err"].ToString();
                            throw new TranslateException(err);
                        }

                        if (dict.ContainsKey("result") && dict["result"] != null)
                        {
                            results = dict["result"] as IEnumerable;
                        }
                    }
                }
            }
            catch (TranslateWebException exception)
            {
                throw new TranslateException(exception.Message, exception);
            }
            catch (Exception exception)
            {
                Logger.Log.Error(exception.Message, exception);
                throw new TranslateException(exception.Message, exception);
            }
            
            return results;
        }

        /// <summary>
        /// Probes the server by opening the time endpoint with a six-second timeout and immediately
        /// disposing the stream; any exception counts as unavailable and is logged only at Info
        /// level. Several methods call this before their real request, adding one round trip each
        /// time.
        /// </summary>
        public bool CheckServerAvailable()
        {
            try
            {
                using (var webClient = new CustomWebClient(6000))
                {
                    var key = CryptoHelper.GenerateKey();
                    webClient.Headers.Set("Authorization", BACKENSTER_H);
                    using (webClient.OpenRead($"{TIME_URL}?reqId={key}", key))
                    {
                    }
                }

                return true;
            }
            catch (Exception exception)
            {
                Logger.Log.Info("CheckServerAvailable: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Uploads a document with HttpClient and returns the converted file bytes in memory. A
        /// missing file is rejected before any request; cancellation, HTTP errors and other
        /// failures each map to their own Result.
        /// </summary>
        public async Task<Result<byte[]>> ConvertDocument(string filePath, string targetFormat, CancellationToken cancellationToken)
        {
            // The failure text reuses the default FileNotFoundException message, so it does not
            // name the missing path.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return Result.Failure<byte[]>(new FileNotFoundException().Message);
            }
            try
            {
                var reqId = CryptoHelper.GenerateKey();
                var url = new Uri($"{CONVERT_DOCUMENT_URL}?platform={PLATFORM_NAME}&uuid={AppUuid}");
                var analyticsService = GSP.Get<IAnalyticsService>();
                var extension = Path.GetExtension(filePath).Trim('.');
                using (var client = new HttpClient())
                using (var content = new MultipartFormDataContent())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "YOUR_BACKENSTER_TOKEN");
                    client.DefaultRequestHeaders.Add("UserAgent", "fakeUserAgent");

                    content.Add(new StringContent(targetFormat), "to");
                    content.Add(new StringContent(reqId), "reqId");
                    // The file stream is owned by the StreamContent, which the disposed
                    // MultipartFormDataContent releases with it.
                    var streamContent = new StreamContent(new FileStream(filePath, FileMode.Open, FileAccess.Read));
                    // The content type is formed from the extension, so "report.docx" is sent as
                    // "document/docx" under the part name "document.docx".
                    streamContent.Headers.ContentType = new MediaTypeHeaderValue("document/" + extension);
                    content.Add(streamContent, "file", $"document.{extension}");
                    analyticsService?.RecordRequest(url.AbsoluteUri, reqId, $"[{filePath}]");
                    using (var responseMessage = await client.PostAsync(url, content, cancellationToken))
                    {
                        if (!responseMessage.IsSuccessStatusCode)
                        {
                            string content2 = null;
                            if (responseMessage.Content != null)
                            {
                                content2 = await responseMessage.Content.ReadAsStringAsync();
                            }

                            // With no body text, the status reason phrase is recorded instead.
                            if (content2 == null)
                            {
                                content2 = responseMessage.ReasonPhrase;
                            }

                            analyticsService?.RecordErrorResponse(url.AbsoluteUri, reqId, (int)responseMessage.StatusCode, content2);
                        }

                        // Throws HttpRequestException for a non-success status after the details
                        // were recorded, which the catch below turns into a failure Result.
                        responseMessage.EnsureSuccessStatusCode();
                        using (var responseStream = await responseMessage.Content.ReadAsStreamAsync())
                        using (var filestream = new MemoryStream())
                        {
                            // The copy honours the cancellation token and uses an 81,920-byte
                            // buffer; the whole result ends up in one array.
                            await responseStream.CopyToAsync(filestream, 81920, cancellationToken);
                            analyticsService?.RecordResponse(url.AbsoluteUri, reqId, $"Size: {filestream.Length}");
                            return Result.Success(filestream.ToArray());
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return Result<byte[]>.Canceled();
            }
            catch(HttpRequestException ex)
            {
                return Result.Failure<byte[]>(ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex.Message, ex);
                GSP.Get<IAnalyticsService>()?.RecordException(ex);
                return Result.Failure<byte[]>(ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// Posts the unknown words as one JSON string in the "data" form field; failures are logged
        /// and never reach the caller, which lets Translate's background thread clear the stored
        /// words either way.
        /// </summary>
        public void SendUnknownWords(UnknownWordRequest[] data)
        {
            try
            {
                using (var webClient = new CustomWebClient())
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Set("Authorization", BACKENSTER_H);
                    var key = CryptoHelper.GenerateKey();
                    var jsonData = _serializer.Serialize(data);
                    var values = new NameValueCollection
                    {
                        {"data", jsonData},
                        {"platform", PLATFORM_NAME},
                        {"reqId", key}
                    };
                    webClient.UploadValues($"{SEND_UNKNOWN_WORDS_URL}?platform={PLATFORM_NAME}&uuid={AppUuid}", key, "POST", values, System.Text.Encoding.UTF8);
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }
        }

        /// <summary>
        /// Returns synthesized audio bytes for the text, or null for empty text, a server error or
        /// a failed request.
        /// </summary>
        public byte[] GetSpeechFromText(string text, string languageCode, int voiceSpeed)
        {
            if (string.IsNullOrEmpty(text))
                return null;

            byte[] response = null;
            try
            {
                using (var webClient = new CustomWebClient())
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Set("Authorization", BACKENSTER_H);
                    var key = CryptoHelper.GenerateKey();

                    // voiceSpeed is sent followed by a literal percent sign, so a speed of 120
                    // goes out as "rate=120%"; text is escaped while the language code is inserted
                    // as given.
                    var url = $"{TEXT_TO_SPEECH_URL}?platform={PLATFORM_NAME}&lang={languageCode}&text={Uri.EscapeDataString(text)}&uuid={AppUuid}&rate={voiceSpeed}%&reqId={key}";
                    
                    var buffer = webClient.DownloadData(url, key);
                    var str = Encoding.UTF8.GetString(buffer);
                    // The bytes are decoded as UTF-8 and searched for "err"; if that text parses
                    // as JSON with an "err" value the call fails, while a parse failure or missing
                    // key leaves err null and the bytes are returned as audio.
                    if (str.Contains("err"))
                    {
                        string err = null;
                        try
                        {
                            var dict = _serializer.Deserialize<Dictionary<string, object>>(str);
                            err = dict?["err"].ToString();
                        }
                        catch { }

                        if (err != null)
                        {
                            throw new TranslateException(err);
                        }
                    }

                    response = buffer;
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }

            return response;
        }

        /// <summary>
        /// Sends a user's suggested translation and reports success only when the response text,
        /// lowercased, contains the quoted token "ok". Any failure returns false.
        /// </summary>
        public bool SuggestTranslation(string from, string to, string source, string translatedText, string target, string translatorName)
        {
            bool result = false;
            try
            {
                using (var webClient = new CustomWebClient())
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Set("Authorization", BACKENSTER_H);
                    var key = CryptoHelper.GenerateKey();

                    var values = new NameValueCollection
                    {
                        {"from", from == "auto-detection" ? null : from},
                        {"to", to},
                        {"source", source},
                        {"translatedText", translatedText},
                        {"target", target},
                        {"translatorName", translatorName},
                        {"uuid", GSP.Get<ISettingsService>()?.GetAppUuid() ?? "windowsDesktopUuid"},
                        {"platform", PLATFORM_NAME},
                        {"reqId", key}
                    };
                    var response = webClient.UploadValues($"{SUGGEST_TRANSLATE_URL}?platform={PLATFORM_NAME}&uuid={AppUuid}", key, "POST", values, System.Text.Encoding.UTF8);

                    if (!string.IsNullOrWhiteSpace(response))
                    {
                        result = response.ToLowerInvariant().Contains("\"ok\"");
                    }
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }

            return result;
        }

        /// <summary>
        /// Stores a favourite for the logged-in user and returns the id the server assigned, or 0
        /// when no login token is stored, the response is empty or the request fails.
        /// </summary>
        public async Task<long> AddFavourite(long time, string textFrom, string textTo, string languageFrom, string languageTo)
        {
            long retval = 0;
            try
            {
                var settingsService = GSP.Get<ISettingsService>();
                var loginToken = settingsService?.GetLoginToken();
                if (!string.IsNullOrWhiteSpace(loginToken))
                {
                    using (var webClient = new CustomWebClient())
                    {
                        webClient.Encoding = Encoding.UTF8;
                        webClient.Headers.Set("Authorization", $"bearer {loginToken}");
                        var key = CryptoHelper.GenerateKey();

                        var values = new NameValueCollection
                        {
                            {"time", time.ToString()},
                            {"textFrom", textFrom},
                            {"textTo", textTo},
                            {"languageFrom", languageFrom},
                            {"languageTo", languageTo},
                            {"reqId", key}
                        };
                        var response = await webClient.UploadValuesTaskAsync($"{FAVOUIRITE_URL}?platform={PLATFORM_NAME}&uuid={AppUuid}", key, "POST", values, System.Text.Encoding.UTF8);
                        if (!string.IsNullOrWhiteSpace(response))
                        {
                            var result = _serializer.Deserialize<FavouritesResponse>(response);
                            retval = result?.Data?.Id ?? 0;
                        }
                    }
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }

            return retval;
        }

        /// <summary>
        /// Deletes a favourite by id; non-positive ids return false without a request. Success is
        /// read from the response containing "OPERATION__DONE" in any letter case.
        /// </summary>
        public async Task<bool> DeleteFavourite(long id)
        {
            if (id <= 0)
            {
                return false;
            }
            
            var retval = false;
            try
            {
                var settingsService = GSP.Get<ISettingsService>();
                var loginToken = settingsService?.GetLoginToken();
                if (!string.IsNullOrWhiteSpace(loginToken))
                {
                    using (var webClient = new CustomWebClient())
                    {
                        webClient.Encoding = Encoding.UTF8;
                        webClient.Headers.Set("Authorization", $"bearer {loginToken}");
                        var key = CryptoHelper.GenerateKey();
                        var values = new NameValueCollection();
                        var url = string.Format($"{FAVOUIRITE_URL}/{id}?platform={PLATFORM_NAME}&uuid={AppUuid}&reqId={key}");
                        var response = await webClient.UploadValuesTaskAsync(url, key, "DELETE", values, System.Text.Encoding.UTF8);
                        if (!string.IsNullOrWhiteSpace(response))
                        {
                            retval = response.ToUpperInvariant().Contains("OPERATION__DONE");
                        }
                    }
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }

            return retval;
        }

        /// <summary>
        /// Fetches up to limit favourites around the given time value; without a stored login token
        /// no request is made and null is returned.
        /// </summary>
        public async Task<FavouritesResponse> GetFavourites(int limit, long time)
        {
            FavouritesResponse response = null;
            try
            {
                var settingsService = GSP.Get<ISettingsService>();
                var loginToken = settingsService?.GetLoginToken();
                if (!string.IsNullOrWhiteSpace(loginToken))
                {
                    using (var webClient = new CustomWebClient())
                    {
                        webClient.Encoding = Encoding.UTF8;
                        webClient.Headers.Set("Authorization", $"bearer {loginToken}");
                        var key = CryptoHelper.GenerateKey();
                        var requestString = $"{FAVOUIRITES_URL}?limit={limit}&time={time}&platform={PLATFORM_NAME}&uuid={AppUuid}&reqId={key}";
                        var responseText = await webClient.DownloadStringTaskAsync(requestString, key);
                        if (!string.IsNullOrWhiteSpace(responseText))
                        {
                            response = _serializer.Deserialize<FavouritesResponse>(responseText);
                        }
                    }
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }

            return response;
        }

        /// <summary>
        /// Gets the cross promotion list.
        /// </summary>
        public CrossPromotionsResponse GetCrossPromotionList()
        {
            // Failures leave the response null; the language sent follows the same BackensterLangs
            // fallback as the config, news and version calls.
            CrossPromotionsResponse response = null;
            try
            {
                using (var webClient = new CustomWebClient())
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Set("Authorization", BACKENSTER_H);
                    var lang = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
                    if (!BackensterLangs.Contains(lang))
                    {
                        lang = "en";
                    }

                    var key = CryptoHelper.GenerateKey();
                    var values = new NameValueCollection
                    {
                        {"appKey", BACKENSTER_KEY},
                        {"uuid", GSP.Get<ISettingsService>()?.GetAppUuid() ?? "windowsDesktopUuid"},
                        {"language", lang},
                        {"reqId", key}
                    };
                    var responseText = webClient.UploadValues(CROSS_PROMOTIONS_URL, key, "POST", values, Encoding.UTF8);
                    if (!string.IsNullOrWhiteSpace(responseText))
                    {
                        response = _serializer.Deserialize<CrossPromotionsResponse>(responseText);
                    }
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }

            return response;
        }

        /// <summary>
        /// Returns the remote app configuration. When the server probe fails, the last saved copy
        /// is read back through FromBase64; when it succeeds, a fresh copy is fetched, stamped and
        /// saved through ToBase64, so both helpers must stay paired.
        /// </summary>
        public BackensterResponse GetBackensterConfig()
        {
            BackensterResponse response = null;
            try
            {
                if (!CheckServerAvailable())
                {
                    if (File.Exists(BACKENSTER_PATH))
                    {
                        var text = File.ReadAllText(BACKENSTER_PATH).FromBase64();
                        response = _serializer.Deserialize<BackensterResponse>(text);
                    }
                }
                else
                {
                    using (var webClient = new CustomWebClient())
                    {
                        webClient.Encoding = Encoding.UTF8;
                        var key = CryptoHelper.GenerateKey();
                        var values = new NameValueCollection
                        {
                            {"appKey", BACKENSTER_KEY},
                            {"uuid", AppUuid},
                            {"reqId", key}
                        };
                        var responseText = webClient.UploadValues(BACKENSTER_URL, key, "POST", values, Encoding.UTF8);
                        response = _serializer.Deserialize<BackensterResponse>(responseText);
                        // Only an error-free response is stamped with the local fetch time and
                        // cached; the stamp is set on the object but the cached text is the raw
                        // response.
                        if (response.Err == null)
                        {
                            response.Config.UpdatedTime = DateTime.Now;
                            File.WriteAllText(BACKENSTER_PATH, responseText.ToBase64());
                        }
                    }
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }

            return response;
        }

        /// <returns>version update response</returns>
        public VersionResponse GetVersionUpdate()
        {
            // Failures leave the response null. The language value is added after the other form
            // fields and follows the BackensterLangs fallback to "en".
            VersionResponse response = null;
            try
            {
                using (var webClient = new CustomWebClient())
                {
                    webClient.Encoding = Encoding.UTF8;
                    var key = CryptoHelper.GenerateKey();
                    var values = new NameValueCollection
                    {
                        { "appKey", BACKENSTER_KEY },
                        { "uuid", AppUuid },
                        { "reqId", key }
                    };
                    var lang = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
                    if (!BackensterLangs.Contains(lang))
                    {
                        lang = "en";
                    }
                    values.Add("language", lang);
                    var responseText = webClient.UploadValues(VERSION_UPDATE_URL, key, "POST", values, Encoding.UTF8);
                    if (responseText != null)
                    {
                        response = _serializer.Deserialize<VersionResponse>(responseText);
                    }
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception e)
            {
                Logger.Log.Warn(e.Message, e);
                GSP.Get<IAnalyticsService>()?.RecordException(e);
            }

            return response;
        }

        /// <returns>news response</returns>
        public NewsResponse GetNews()
        {
            // Same request shape as GetVersionUpdate, without setting an encoding on the client;
            // failures leave the response null.
            NewsResponse response = null;
            try
            {
                using (var webClient = new CustomWebClient())
                {
                    var key = CryptoHelper.GenerateKey();
                    var values = new NameValueCollection
                    {
                        { "appKey", BACKENSTER_KEY },
                        { "uuid", AppUuid },
                        { "reqId", key }
                    };
                    var lang = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
                    if (!BackensterLangs.Contains(lang))
                    {
                        lang = "en";
                    }
                    values.Add("language", lang);
                    var responseText = webClient.UploadValues(NEWS_URL, key, "POST", values, Encoding.UTF8);
                    if (responseText != null)
                    {
                        response = _serializer.Deserialize<NewsResponse>(responseText);
                    }
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception e)
            {
                Logger.Log.Warn(e.Message, e);
                GSP.Get<IAnalyticsService>()?.RecordException(e);
            }

            return response;
        }

        /// <returns>Current UTC time on the server</returns>
        public DateTime GetActualUtcTime()
        {
            // Starts from local UTC so any failure, timeout above two seconds or error response
            // returns the machine clock instead of the server's.
            var time = DateTime.UtcNow;
            try
            {
                using (var webClient = new CustomWebClient(2000))
                {
                    var key = CryptoHelper.GenerateKey();
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Set("Authorization", BACKENSTER_H);
                    var responseText = webClient.DownloadString(TIME_URL + "?reqId=" + key, key);
                    var resp = _serializer.Deserialize<TimeResponse>(responseText);
                    if (resp?.Result != null && string.IsNullOrWhiteSpace(resp.Err))
                    {
                        time = resp.Result.Time.GetUtcTimeFromUnixMilliseconds();
                    }
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }

            return time;
        }

        /// <summary>
        /// Checks a serial key against the accounts service for this app UUID and, if one is
        /// stored, the current user. Failures are logged and give null, without analytics
        /// recording.
        /// </summary>
        public async Task<ActivationResponse> ActivateSerialKey(string serialKey)
        {
            ActivationResponse activationResponse = null;
            try
            {
                var settingsService = GSP.Get<ISettingsService>();
                var userInfo = settingsService.GetUserInfo();
                // An anonymous activation sends an empty userId rather than omitting the field.
                var userId = userInfo == null ? string.Empty : userInfo.Id.ToString("D");
                var token = settingsService.GetLoginToken();
                var uuid = AppUuid;

                using (var webClient = new CustomWebClient())
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Set("Authorization", CYLANIA_H);
                    var key = CryptoHelper.GenerateKey();
                    var values = new NameValueCollection
                    {
                        {"serialKey", serialKey},
                        {"platform", PLATFORM_NAME},
                        {"uuid", uuid},
                        {"userId", userId},
                        {"reqId", key},
                    };
                    var responseText = await webClient.UploadValuesTaskAsync(SERIAL_CHECK_URL, key, "POST", values, Encoding.UTF8);
                    activationResponse = _serializer.Deserialize<ActivationResponse>(responseText);
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
            }

            return activationResponse;
        }

        /// <summary>
        /// Registers a new account and stores whatever token and user come back. On failure the
        /// returned response is a new LoginResponse carrying only the error message, so callers
        /// always get a non-null object.
        /// </summary>
        public async Task<LoginResponse> RegisterUser(string username, string email, string password)
        {
            string errorMessage = null;
            LoginResponse response = null;
            try
            {
                using (var webClient = new CustomWebClient())
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Set("Authorization", CYLANIA_H);
                    var key = CryptoHelper.GenerateKey();
                    var values = new NameValueCollection
                    {
                        {"email", email},
                        {"password", password},
                        {"uuid", AppUuid},
                        {"platform", PLATFORM_NAME},
                        {"role", "preCustomer"},
                        {"username", username ?? string.Empty},
                        {"locale", UiLocale },
                        {"reqId", key},
                    };
                    var responseText = await webClient.UploadValuesTaskAsync(REGISTER_URL, key, "POST", values, Encoding.UTF8);
                    response = _serializer.Deserialize<LoginResponse>(responseText);

                    var settingsService = GSP.Get<ISettingsService>();
                    // The token is saved even when the response holds none, which stores null
                    // values in settings.
                    settingsService?.SaveLoginToken(response?.Data?.BearerToken, response?.Data?.User);
                }
            }
            catch (TranslateWebException ex)
            {
                errorMessage = ex.Message;
            }
            catch (Exception exception)
            {
                errorMessage = exception.Message;
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }

            return response ?? new LoginResponse { ErrorMessage = errorMessage };
        }

        /// <summary>
        /// Requests a password reset mail; errors give a null response rather than an error
        /// wrapper.
        /// </summary>
        public async Task<LoginResponse> RecoverPassword(string email)
        {
            LoginResponse response = null;
            try
            {
                using (var webClient = new CustomWebClient())
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Set("Authorization", CYLANIA_H);
                    var key = CryptoHelper.GenerateKey();
                    var values = new NameValueCollection
                    {
                        {"email", email},
                        {"uuid", AppUuid},
                        {"platform", PLATFORM_NAME},
                        {"reqId", key},
                    };
                    var responseText = await webClient.UploadValuesTaskAsync(RECOVER_PASSWORD_URL, key, "POST", values, Encoding.UTF8);
                    response = _serializer.Deserialize<LoginResponse>(responseText);
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }

            return response;
        }

        /// <summary>
        /// Logs in, stores the returned token, then fetches the full user profile with that token
        /// and stores the combined result. Like RegisterUser, a failure returns a new response
        /// holding only the error message.
        /// </summary>
        public async Task<LoginResponse> Login(string email, string password)
        {
            string errorMessage = null;
            LoginResponse response = null;
            var settingsService = GSP.Get<ISettingsService>();
            try
            {
                using (var webClient = new CustomWebClient())
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Set("Authorization", CYLANIA_H);
                    var key = CryptoHelper.GenerateKey();
                    var values = new NameValueCollection
                    {
                        {"email", email},
                        {"password", password},
                        {"uuid", AppUuid},
                        {"platform", PLATFORM_NAME},
                        {"locale", UiLocale },
                        {"reqId", key},
                    };
                    var responseText = await webClient.UploadValuesTaskAsync(LOGIN_URL, key, "POST", values, Encoding.UTF8);
                    response = _serializer.Deserialize<LoginResponse>(responseText);
                }

                // The profile call is made only when a token came back; it uses a second client so
                // the basic Authorization header of the login call is not reused.
                if (!string.IsNullOrWhiteSpace(response?.Data?.BearerToken))
                {
                    settingsService.SaveLoginToken(response.Data.BearerToken, response.Data.User);
                    using (var webClient = new CustomWebClient())
                    {
                        webClient.Headers.Set("Authorization", "bearer " + response?.Data?.BearerToken);
                        var key = CryptoHelper.GenerateKey();
                        var requestString = $"{USER_URL}?platform={PLATFORM_NAME}&uuid={AppUuid}&reqId={key}";
                        var responseText = await webClient.DownloadStringTaskAsync(requestString, key);
                        if (!string.IsNullOrWhiteSpace(responseText))
                        {
                            var userResponse = _serializer.Deserialize<UserResponse>(responseText);
                            if (userResponse?.Data != null)
                            {
                                // The profile from the user endpoint replaces the user object
                                // returned by login.
                                response.Data.User = userResponse?.Data;
                            }
                        }
                    }
                }

                // Runs whether or not login produced a token, so a rejected login stores whatever
                // the response held, possibly null values; it is skipped only when an exception
                // occurred above.
                settingsService.SaveLoginToken(response?.Data?.BearerToken, response?.Data?.User);
            }
            catch (TranslateWebException ex)
            {
                errorMessage = ex.Message;
            }
            catch (Exception exception)
            {
                errorMessage = exception.Message;
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }

            return response ?? new LoginResponse { ErrorMessage = errorMessage };
        }

        /// <summary>
        /// Calls the logout endpoint when a token is stored and returns true only for a 200 status
        /// in the body. The stored token is cleared afterwards even when no token existed, but not
        /// when the request threw.
        /// </summary>
        public async Task<bool> Logout()
        {
            var retval = false;
            try
            {
                var settingsService = GSP.Get<ISettingsService>();
                var loginToken = settingsService.GetLoginToken();
                if (!string.IsNullOrWhiteSpace(loginToken))
                {
                    using (var webClient = new CustomWebClient())
                    {
                        webClient.Encoding = Encoding.UTF8;
                        webClient.Headers.Set("Authorization", "bearer " + loginToken);
                        var key = CryptoHelper.GenerateKey();
                        var values = new NameValueCollection
                        {
                            {"reqId", key}
                        };
                        var responseText = await webClient.UploadValuesTaskAsync(LOGOUT_URL, key, "POST", values, Encoding.UTF8);
                        var response = _serializer.Deserialize<LoginResponse>(responseText);
                        retval = response.StatusCode == 200;
                    }
                }

                settingsService.SaveLoginToken(string.Empty, null);
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }

            return retval;
        }

        /// <summary>
        /// Fetches the profile for the stored login token; without a token no request is made and
        /// null is returned.
        /// </summary>
        public async Task<UserResponse> GetUserInfo()
        {
            UserResponse response = null;
            try
            {
                var settingsService = GSP.Get<ISettingsService>();
                var uuid = AppUuid;
                var loginToken = settingsService.GetLoginToken();
                if (!string.IsNullOrWhiteSpace(loginToken))
                {
                    using (var webClient = new CustomWebClient())
                    {
                        webClient.Encoding = Encoding.UTF8;
                        webClient.Headers.Set("Authorization", "bearer " + loginToken);
                        var key = CryptoHelper.GenerateKey();
                        var requestString = $"{USER_URL}?platform={PLATFORM_NAME}&uuid={uuid}&reqId={key}";
                        var responseText = await webClient.DownloadStringTaskAsync(requestString, key);
                        if (!string.IsNullOrWhiteSpace(responseText))
                        {
                            response = _serializer.Deserialize<UserResponse>(responseText);
                        }
                    }
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }

            return response;
        }

        /// <summary>
        /// Returns a guest bearer token for this app UUID, or an empty string when the request
        /// fails or the response has no data, since that null access is caught by the general
        /// handler.
        /// </summary>
        public async Task<string> GetGuestToken()
        {
            var token = string.Empty;
            try
            {
                var uuid = AppUuid;
                using (var webClient = new CustomWebClient())
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Set("Authorization", CYLANIA_H);
                    var key = CryptoHelper.GenerateKey();
                    var values = new NameValueCollection
                    {
                        {"uuid", uuid},
                        {"platform", PLATFORM_NAME},
                        {"reqId", key},
                    };
                    var responseText = await webClient.UploadValuesTaskAsync(TOKEN_URL, key, "POST", values, Encoding.UTF8);
                    var response = _serializer.Deserialize<LoginResponse>(responseText);
                    token = response.Data.BearerToken;
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }

            return token;
        }

        /// <summary>
        /// Requests a store token. The current Unix seconds are sent both in plain form as "date"
        /// and, after EncryptStringToBytes_Aes and Base64, as "accessToken", so the two values
        /// always describe the same instant.
        /// </summary>
        public async Task<string> GetWindowsOneStoreToken()
        {
            var token = string.Empty;
            try
            {
                var date = DateTime.Now.GetUnixSecondsFromTime().ToString();
                byte[] bytes = Extensions.EncryptStringToBytes_Aes(date);
                var accessToken = Convert.ToBase64String(bytes);

                using (var webClient = new CustomWebClient())
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Set("Authorization", BACKENSTER_H);
                    var key = CryptoHelper.GenerateKey();
                    var values = new NameValueCollection
                    {
                        {"accessToken", accessToken},
                        {"date", date},
                        {"reqId", key},
                        {"tokenType", "purchase"},
                    };
                    var responseText = await webClient.UploadValuesTaskAsync($"{GET_STORE_TOKEN_URL}?platform={PLATFORM_NAME}&uuid={AppUuid}", key, "POST", values, Encoding.UTF8);
                    var response = _serializer.Deserialize<StringResponse>(responseText);
                    token = response.Result;
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }

            return token;
        }

        /// <summary>
        /// Forwards a store token with the app UUID, user id and login token to the receipt
        /// endpoint and returns the raw response text, or an empty string on failure.
        /// </summary>
        public async Task<string> VerifyWindowsReceipt(string b2bToken)
        {
            var retVal = string.Empty;
            try
            {
                var settingsService = GSP.Get<ISettingsService>();
                var uuid = AppUuid;
                var userInfo = settingsService?.GetUserInfo();
                var loginToken = settingsService?.GetLoginToken();

                using (var webClient = new CustomWebClient())
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Set("Authorization", BACKENSTER_H_NEW);
                    var key = CryptoHelper.GenerateKey();
                    var values = new NameValueCollection
                    {
                        {"uuid", uuid},
                        {"userId", userInfo?.Id.ToString()},
                        {"userToken", loginToken},
                        {"b2bToken", b2bToken},
                        {"reqId", key},
                    };
                    var responseText = await webClient.UploadValuesTaskAsync($"{RECEIPT_URL}?platform={PLATFORM_NAME}&uuid={uuid}", key, "POST", values, Encoding.UTF8);
                    retVal = responseText;
                }
            }
            catch (TranslateWebException)
            {
                // ignored because it is a common web error
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
            }

            return retVal;
        }

        /// <summary>
        /// Starts or resumes an asynchronous download of a model archive and returns at once; false
        /// means no server path or temp folder, so nothing started. Completion is handled by
        /// WebClient_DownloadFileCompleted.
        /// </summary>
        public bool DownloadItem(IDownloadItem item, bool update = false)
        {
            var tempFolder = GSP.Get<ISettingsService>().GetTempFolder();
            // With update set, the item's UpdatePath is fetched instead; the completion handler
            // uses this for the second stage of an item that has an update.
            var serverPath = update ? item.UpdatePath : item.ServerPath;
            if (!string.IsNullOrEmpty(serverPath) && !string.IsNullOrWhiteSpace(tempFolder))
            {
                var reqId = CryptoHelper.GenerateKey();
                // The local path mirrors the server path under the temp folder, so "en/model.zip"
                // lands in "<temp>/en/model.zip".
                item.LocalPath = Path.Combine(tempFolder, serverPath);
                item.ReqId = reqId;
                item.Url = LOAD_MODEL_FILE + serverPath + "?reqId=" + reqId;
                Directory.CreateDirectory(Path.GetDirectoryName(item.LocalPath));
                // An existing client for the item is reused with its handlers already attached; a
                // new one is subscribed and registered here.
                if (!_downloadClients.TryGetValue(item, out var downloadWebClient))
                {
                    downloadWebClient = new DownloadWebClient();
                    downloadWebClient.DownloadProgressChanged += WebClient_DownloadProgressChanged;
                    downloadWebClient.DownloadFileCompleted += WebClient_DownloadFileCompleted;

                    _downloadClients.Add(item, downloadWebClient);
                }

                var fileInfo = new FileInfo(item.LocalPath);
                // A partial file from an earlier paused or failed attempt sets the resume offset:
                // a 40 MB leftover gives a range of 40 MB, and the leftover is moved aside to a
                // .tmp file so the new transfer can write the remaining bytes to LocalPath.
                var range = fileInfo.Exists ? fileInfo.Length : 0L;
                if (fileInfo.Exists)
                {
                    var tempPath = Path.ChangeExtension(fileInfo.FullName, ".tmp");
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }

                    fileInfo.MoveTo(tempPath);
                }

                // The offset is stored on the client so the progress handler can add it back and
                // the completion handler can join the parts.
                downloadWebClient.Range = range;
                var analytics = GSP.Get<IAnalyticsService>();
                analytics?.RecordDownload(item, range, true);
                // The item is passed as user state, which the completion handler requires to find
                // the item again.
                downloadWebClient.DownloadFileAsync(new Uri(item.Url), reqId, item.LocalPath, item);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Converts client progress into overall progress including resumed bytes. With a range of
        /// 40,000,000, 10,000,000 received of 60,000,000 to receive, the result is 50,000,000 × 100
        /// / 100,000,000 = 50%.
        /// </summary>
        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (sender is DownloadWebClient webClient)
            {
                var oldReceived = webClient.Range;
                var newReceived = e.BytesReceived + oldReceived;
                var newTotal = e.TotalBytesToReceive + oldReceived;
                var progressPercentage = (int)((newReceived * 100) / newTotal);
                DownloadProgressChanged?.Invoke(this, new DownloadModelProgressChangedArgs(progressPercentage, e.UserState));
            }
        }

        /// <summary>
        /// Finishes one transfer: records the outcome, detaches and disposes the client, joins a
        /// resumed part, unpacks a successful archive into the models folder, records the install,
        /// then either chains the update download or raises DownloadModelCompleted.
        /// </summary>
        private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (!(sender is DownloadWebClient downloadWebClient) || !(e.UserState is IDownloadItem downloadItem))
            {
                return;
            }

            // Web errors are replaced by the exception that LogAndCreateTranslateWebException
            // returns, so listeners receive that type; other errors are recorded with status 0.
            var error = e.Error;
            if (error == null)
            {
                GSP.Get<IAnalyticsService>()?.RecordResponse(downloadItem.Url, downloadItem.ReqId, $"[{downloadItem.LocalPath}]");
            }
            else if (error is WebException webException)
            {
                error = downloadWebClient.LogAndCreateTranslateWebException(downloadItem.Url, downloadItem.ReqId, webException);
            }
            else
            {
                GSP.Get<IAnalyticsService>()?.RecordErrorResponse(downloadItem.Url, downloadItem.ReqId, 0, error.Message);
            }

            // Starts true only when the transfer reported an error and is cleared below for a
            // client flagged by CancelDownload. It travels to DownloadModelCompleted and, on the
            // unsuccessful branch, decides whether the file at LocalPath is kept.
            var modelWasDownloaded = error != null;

            try
            {
                // The client is released before any file work, so a later DownloadItem for the
                // same item creates a fresh one.
                modelWasDownloaded = modelWasDownloaded && !downloadWebClient.IsCanceled;
                downloadWebClient.DownloadProgressChanged -= WebClient_DownloadProgressChanged;
                downloadWebClient.DownloadFileCompleted -= WebClient_DownloadFileCompleted;
                downloadWebClient.Dispose();
                _downloadClients.Remove(downloadItem);

                var localPath = downloadItem.LocalPath;
                var tempPath = Path.ChangeExtension(localPath, ".tmp");
                // When a resumed transfer leaves both parts, the new bytes are appended to the
                // earlier .tmp part and it takes LocalPath's place: 30 MB earlier plus 20 MB now
                // gives a 50 MB file. This also runs for paused or failed transfers, so the joined
                // file becomes the next resume offset.
                if (File.Exists(tempPath) && File.Exists(localPath))
                {
                    using (Stream destinationStream = new FileStream(tempPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (Stream sourceStream = File.OpenRead(localPath))
                    {
                        sourceStream.CopyTo(destinationStream);
                    }

                    File.Delete(localPath);
                    File.Move(tempPath, localPath);
                }

                // Only a transfer that was neither cancelled nor errored is unpacked; a pause
                // arrives here as cancelled.
                if (!e.Cancelled && e.Error == null)
                {
                    var modelsFolder = GSP.Get<ISettingsService>().GetModelsFolder();
                    // The target folder is the server path under the models folder with ".zip"
                    // removed, so "en/model.zip" becomes "<models>/en/model".
                    var sourceFileName = Path.Combine(modelsFolder, downloadItem.ServerPath).Replace(".zip", "");
                    if (File.Exists(localPath))
                    {
                        // An update archive is extracted entry by entry over the existing folder,
                        // overwriting files and keeping anything the update does not contain; each
                        // entry path is checked by CombineWithinFolder.
                        if (downloadItem.IsUpdateInstalling)
                        {
                            using (var archive = ZipFile.OpenRead(localPath))
                            {
                                foreach (var entry in archive.Entries)
                                {
                                    var entryFullName = CombineWithinFolder(sourceFileName, entry.FullName);
                                    var directoryName = Path.GetDirectoryName(entryFullName);
                                    if (!Directory.Exists(directoryName))
                                    {
                                        Directory.CreateDirectory(directoryName);
                                    }

                                    // Entries with an empty Name are directory entries; only their
                                    // folder is created.
                                    if (!string.IsNullOrWhiteSpace(entry.Name))
                                    {
                                        entry.ExtractToFile(entryFullName, true);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A full install replaces any previous folder completely before
                            // extracting.
                            if (Directory.Exists(sourceFileName))
                            {
                                Directory.Delete(sourceFileName, true);
                            }

                            ZipFile.ExtractToDirectory(localPath, sourceFileName);
                        }

                        File.Delete(localPath);
                        downloadItem.LocalPath = sourceFileName;

                        // For OCR translation models, each top-level subfolder is moved up next to
                        // the model folder, replacing a same-named folder already there.
                        if (downloadItem.Type == ModelType.OcrTranslation)
                        {
                            var sourceFolder = new DirectoryInfo(sourceFileName);
                            foreach (var folder in sourceFolder.EnumerateDirectories())
                            {
                                var path = Path.Combine(sourceFolder.Parent.FullName, folder.Name);
                                if (Directory.Exists(path))
                                {
                                    Directory.Delete(path, true);
                                }

                                folder.MoveTo(path);
                            }
                        }

                        // For photo translation models, the top-level files are moved into a
                        // "tessdata" subfolder, which is created when missing.
                        if (downloadItem.Type == ModelType.PhotoTranslation)
                        {
                            var sourceFolder = new DirectoryInfo(sourceFileName);
                            var tessdataFolder = new DirectoryInfo(Path.Combine(sourceFileName, "tessdata"));
                            if (!tessdataFolder.Exists)
                            {
                                tessdataFolder.Create();
                            }

                            foreach (var file in sourceFolder.EnumerateFiles())
                            {
                                file.MoveTo(Path.Combine(tessdataFolder.FullName, file.Name));
                            }
                        }

                        // The item's LocalPath now points at the unpacked folder, which is what
                        // the installed list stores.
                        AddInstalledItem(downloadItem);
                    }
                }
                else if(File.Exists(localPath) && !modelWasDownloaded)
                {
                    // Leftover bytes are removed only when modelWasDownloaded is false; otherwise
                    // the file stays as a resume base for the next DownloadItem call.
                    File.Delete(localPath);
                }

                // An item with an UpdatePath gets that download started right after the first
                // transfer completes successfully, and DownloadModelCompleted is held back until
                // that second transfer finishes. Listeners therefore see one event per item; a
                // paused, cancelled or failed first transfer raises its own.
                if (!e.Cancelled && e.Error == null && !string.IsNullOrWhiteSpace(downloadItem.UpdatePath) && !downloadItem.IsUpdateInstalling)
                {
                    // The update download starts before the flag is set, which is fine because
                    // completion is asynchronous and runs later; the flag then routes that second
                    // completion to the update extraction and the else branch.
                    DownloadItem(downloadItem, true);
                    downloadItem.IsUpdateInstalling = true;
                }
                else
                {
                    downloadItem.IsUpdateInstalling = false;
                    DownloadModelCompleted?.Invoke(this, new DownloadModelCompletedArgs(error, e.Cancelled, e.UserState, modelWasDownloaded));
                }
            }
            catch (Exception exception)
            {
                // Any failure while detaching, joining or unpacking is logged and still raises the
                // completion event, so listeners are not left waiting.
                Logger.Log.Error(exception.Message, exception);
                GSP.Get<IAnalyticsService>()?.RecordException(exception);
                DownloadModelCompleted?.Invoke(this, new DownloadModelCompletedArgs(exception, e.Cancelled, e.UserState, modelWasDownloaded));
            }
        }

        /// <summary>
        /// Flags the client as paused and cancels the transfer; the partial file stays on disk for
        /// DownloadItem to resume. Returns false when the item has no active transfer.
        /// </summary>
        public bool PauseDownload(IDownloadItem item)
        {
            if (_downloadClients.TryGetValue(item, out var downloadWebClient))
            {
                downloadWebClient.IsPaused = true;
                downloadWebClient.CancelAsync();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Flags the client as cancelled before cancelling, which the completion handler reads
        /// through IsCanceled. Returns false when the item has no active transfer.
        /// </summary>
        public bool CancelDownload(IDownloadItem item)
        {
            if (_downloadClients.TryGetValue(item, out var downloadWebClient))
            {
                downloadWebClient.IsCanceled = true;
                downloadWebClient.CancelAsync();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Downloads each language's flag image into the temp folder, reusing one client for all of
        /// them. The first failure is logged and stops the remaining downloads.
        /// </summary>
        private void LoadFlagImages(GetLanguagesResponse glr)
        {
            try
            {
                if (glr != null && glr.Err == null && glr.Result != null)
                {
                    using (var webClient = new CustomWebClient())
                    {
                        foreach (var responseLanguage in glr.Result)
                        {
                            var key = CryptoHelper.GenerateKey();
                            // The flag path from the response plus ".png" is both the server path
                            // and the relative save path, checked by CombineWithinFolder.
                            var flagName = responseLanguage.FlagPath + ".png";
                            var url = LOAD_IMAGE_FILE + flagName + "?reqId=" + key;
                            var tempFolder = GSP.Get<ISettingsService>().GetTempFolder();
                            var savePath = CombineWithinFolder(tempFolder, flagName);
                            Directory.CreateDirectory(Path.GetDirectoryName(savePath));
                            webClient.DownloadFile(url, key, savePath);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
            }
        }

        /// <summary>
        /// Joins a relative path to a folder and throws IOException when the full result escapes
        /// that folder. For base "C:\Temp" and "..\x" the result "C:\x" does not start with
        /// "C:\Temp\", so it throws; the added separator also stops "C:\Temp2" from passing. The
        /// comparison ignores case.
        /// </summary>
        private static string CombineWithinFolder(string baseFolder, string relativePath)
        {
            var combined = Path.Combine(baseFolder, relativePath);
            // An empty base folder is taken as the current directory; trailing separators are
            // trimmed first so exactly one is appended.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(combined).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException($"Path '{relativePath}' is outside of '{baseFolder}'.");
            }

            return combined;
        }

        /// <summary>
        /// Initialized empty and replaced in the constructor when the saved file loads; it is the
        /// same list instance that GetInstalledItems hands out and that LanguagesResponse
        /// conversion receives.
        /// </summary>
        private readonly List<InstalledItem> _installedItems = new List<InstalledItem>();

        /// <summary>
        /// Returns the live list rather than a copy, so callers see later additions and removals.
        /// </summary>
        public IEnumerable<InstalledItem> GetInstalledItems()
        {
            return _installedItems;
        }

        /// <summary>
        /// Records a finished install keyed by language code, model type and version string; an
        /// entry matching all three already present is left as is and nothing is saved. Failures
        /// are logged only.
        /// </summary>
        public void AddInstalledItem(IDownloadItem downloadItem)
        {
            try
            {
                if (downloadItem != null && downloadItem.Language != null)
                {
                    // Version is compared as its string form, so the saved entries and new items
                    // must format versions identically to match.
                    var item = _installedItems.FirstOrDefault(x => x.LanguageCode == downloadItem.Language.TwoLetterCode && x.Type == downloadItem.Type && x.Version == downloadItem.Version.ToString());
                    if (item == null)
                    {
                        var installedItem = new InstalledItem
                        {
                            LanguageCode = downloadItem.Language.TwoLetterCode,
                            LocalPath = downloadItem.LocalPath,
                            Type = downloadItem.Type,
                            Version = downloadItem.Version.ToString()
                        };
                        _installedItems.Add(installedItem);
                        SaveInstalledItems();
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
            }
        }

        /// <summary>
        /// Removes the entry matching language code, type and version string and saves the list; a
        /// missing item or null language changes nothing.
        /// </summary>
        public void DeleteInstalledItem(IDownloadItem downloadItem)
        {
            try
            {
                if (downloadItem != null && downloadItem.Language != null)
                {
                    var item = _installedItems.FirstOrDefault(x => x.LanguageCode == downloadItem.Language.TwoLetterCode && x.Type == downloadItem.Type && x.Version == downloadItem.Version.ToString());
                    if (item != null)
                    {
                        _installedItems.Remove(item);
                        SaveInstalledItems();

                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
            }
        }

        /// <summary>
        /// Writes the whole installed list as a JSON array, replacing the file; a failed write is
        /// logged only, leaving the in-memory list and the file out of step until the next
        /// successful save.
        /// </summary>
        private void SaveInstalledItems()
        {
            try
            {
                var jsoned = _serializer.Serialize(_installedItems.ToArray());
                File.WriteAllText(INSTALLED_JSON_PATH, jsoned);
            }
            catch (Exception exception)
            {
                Logger.Log.Warn(exception.Message, exception);
            }
        }
    }
}
