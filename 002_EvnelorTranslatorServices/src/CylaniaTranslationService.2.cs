using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Svg;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.Services
{
	public class CylaniaTranslationService : IOnlineTranslationService, ITranslationService, IDictionaryService, IImageTranslationService, IModelDownloader, IActivationService
	{
		/// <summary>
		/// Evaluated on every access rather than cached, so a uuid stored in settings later is
		/// picked up by the next request; when the settings service returns null the fixed fallback
		/// text is sent instead.
		/// </summary>
		private string AppUuid => GSP.Get<ISettingsService>().GetAppUuid() ?? "windowsDesktopUuid";

		/// <summary>
		/// Raised from WebClient_DownloadFileCompleted once an item, including any chained update,
		/// has finished, failed or been cancelled; the item travels as the user state.
		/// </summary>
		public event DownloadModelCompletedEventHandler DownloadModelCompleted;
		/// <summary>
		/// Raised from WebClient_DownloadProgressChanged with a percentage that includes bytes
		/// already on disk from an earlier partial download.
		/// </summary>
		public event DownloadModelProgressChangedEventHandler DownloadProgressChanged;

		[DllImport("wininet.dll")]
		private static extern bool InternetGetConnectedState(out int Description, int ReservedValue);

		/// <summary>
		/// Sent as the platform query value and form field by many requests, but several request
		/// strings below (GetLanguages, Translate, TranslateImage, TranslateWebPage and others)
		/// spell the same text directly, so editing this constant alone does not change what those
		/// calls send.
		/// </summary>
		public const string PLATFORM_NAME = "windowsDesktop";
		private const string CHECK_SERVICE_AVAILABLE_URL = "https://service.example/v2/api";

		private const string SERVER_URL = "https://service.example";

		/// <summary>
		/// Serves two roles: CheckServerAvailable treats any successful GET here as proof the
		/// backend is reachable, and GetActualUtcTime parses its body as the server clock.
		/// </summary>
		private const string TIME_URL = "https://service.example/v2/api/v3/getActualTime";

		private const string GET_LANGUAGES_URL = "https://service.example/v2/api/v3/getLanguages";

		private const string GET_LANGUAGE_MODELS_URL = "https://service.example/v2/api/v3/languageModels?type=opennmt-desktop";

		/// <summary>
		/// TranslateArray appends its own query string to this; Translate builds the same address
		/// as a literal.
		/// </summary>
		private const string TRANSLATE_URL = "https://service.example/v2/api/v3/translate";

		private const string GET_LEXICAL_MEANING_URL = "https://service.example/v2/api/v3/getLexicalMeaning";

		private const string GET_WORD_DICTIONARY_URL = "https://service.example/v2/api/v3/wordDictionary";

		/// <summary>
		/// Base for model archive downloads in DownloadItem and also for the rendered result file
		/// that TranslateImage fetches; the server's relative path is appended directly, so it must
		/// not start with a slash.
		/// </summary>
		private const string LOAD_MODEL_FILE = "https://service.example/v2/static/";

		private const string LOAD_IMAGE_FILE = "https://service.example/v2/";

		private const string PARSE_IMAGE_URL = "https://service.example/v2/api/v3/parseImage";

		private const string TEXT_TO_SPEECH_URL = "https://service.example/v2/api/v3/textToSpeech";

		private const string SPEECHT_TO_TEXT_URL = "https://service.example/v2/api/v3/speechToText";

		private const string SEND_UNKNOWN_WORDS_URL = "https://service.example/v2/api/v3/sendUnknownWords";

		private const string CONVERT_DOCUMENT_URL = "https://service.example/cylaniaConvertDocument";

		private const string VERSION_UPDATE_URL = "https://service.example/api/versionUpdate/getVersionUpdateForApp";

		private const string NEWS_URL = "https://service.example/api/news/getNewsForApp";

		private const string SUGGEST_TRANSLATE_URL = "https://service.example/v2/api/v3/feedBackDictionary";

		private const string TRANSLATE_WEBPAGE_URL = "https://service.example/translateWebpageAPI";

		private const string GET_STORE_TOKEN_URL = "https://service.example/v2/api/v3/getWindowsOneStoreToken";

		private const string RECEIPT_URL = "https://accounts.example/v2/api/purchases/verifyWindowsReceipt";

		private const string GET_SENTENCES_BY_WORD_URL = "https://service.example/v2/api/v3/getSentencesByWord";

		private const string CROSS_PROMOTIONS_URL = "https://service.example/api/crossPromotionTable/config";

		/// <summary>
		/// Authorization value used only by VerifyWindowsReceipt.
		/// </summary>
		private const string BACKENSTER_H_NEW = "Basic <BASIC_CREDENTIALS>";

		/// <summary>
		/// Authorization value sent by most translation, dictionary and speech calls and by the
		/// reachability probe; account calls use CYLANIA_H or a per-user bearer token instead.
		/// </summary>
		private const string BACKENSTER_H = "Bearer <API_TOKEN>";

		private const string BACKENSTER_URL = "https://service.example/api/app/config";

		/// <summary>
		/// Sent as the appKey form field to the configuration, cross-promotion, version and news
		/// endpoints.
		/// </summary>
		private const string BACKENSTER_KEY = "<APP_KEY>";

		/// <summary>
		/// Languages the configuration endpoints accept; any other current-culture language is
		/// replaced by "en", so a "pt" culture requests English content while "de" is sent as is.
		/// </summary>
		private static readonly string[] BackensterLangs = { "en", "ru", "de", "it", "es", "fr" };

		private const string SERIAL_CHECK_URL = "https://accounts.example/v2/api/serial/check";

		private const string FAVOUIRITE_URL = "https://accounts.example/v2/api/user/favorite";

		private const string FAVOUIRITES_URL = "https://accounts.example/v2/api/user/favorites";

		private const string TOKEN_URL = "https://accounts.example/v2/api/auth/getGuestToken";

		private const string REGISTER_URL = "https://accounts.example/v2/api/auth/registration";

		private const string RECOVER_PASSWORD_URL = "https://accounts.example/v2/api/auth/password/forgot";

		private const string LOGIN_URL = "https://accounts.example/v2/api/auth/login";

		private const string LOGOUT_URL = "https://accounts.example/v2/api/auth/logout";

		private const string USER_URL = "https://accounts.example/v2/api/user";

		/// <summary>
		/// Basic Authorization used for calls made before a user token exists (registration,
		/// password recovery, login, guest token) and for serial activation when no login token is
		/// stored.
		/// </summary>
		private const string CYLANIA_H = "basic <BASIC_CREDENTIALS>";

		/// <summary>
		/// These four fields hold bare file names only until the static constructor rewrites them
		/// into full paths; because the runtime runs that constructor before any member is touched,
		/// the rest of the class always sees full paths.
		/// </summary>
		internal static readonly string LANG_LIST_PATH;

		internal static readonly string BACKENSTER_PATH;

		internal static readonly string MODELS_JSON_PATH;

		internal static readonly string INSTALLED_JSON_PATH;
		/// <summary>
		/// Runs once per process before the first use of the type, preparing the resource folder
		/// and seeding cached JSON files from embedded resources.
		/// </summary>
		static CylaniaTranslationService()
		{
			LANG_LIST_PATH = "lang_full_list.json";
			BACKENSTER_PATH = "configuration.bcknst";
			MODELS_JSON_PATH = "models_full_list.json";
			INSTALLED_JSON_PATH = "installed_models.json";
			// If the settings service is not yet available or throws, the type fails to initialise
			// and every later use of the class throws TypeInitializationException.
			var cylaniaDir = GSP.Get<ISettingsService>().GetCylaniaUserFolder();
			var resourcesDir = Path.Combine(cylaniaDir, "Resources");
			if (!Directory.Exists(resourcesDir))
				Directory.CreateDirectory(resourcesDir);
			LANG_LIST_PATH = Path.Combine(resourcesDir, LANG_LIST_PATH);
			// Seeded from the embedded copy only when missing, so a list that GetLanguages later
			// overwrote with a server reply survives restarts.
			if (!File.Exists(LANG_LIST_PATH))
				File.WriteAllBytes(LANG_LIST_PATH, Properties.Resources.lang_full_list);
			MODELS_JSON_PATH = Path.Combine(resourcesDir, MODELS_JSON_PATH);
			if (!File.Exists(MODELS_JSON_PATH))
				File.WriteAllBytes(MODELS_JSON_PATH, Properties.Resources.models_full_list);
			// Only the path is fixed here; the file itself is first written by SaveInstalledItems
			// after a model is installed.
			INSTALLED_JSON_PATH = Path.Combine(resourcesDir, INSTALLED_JSON_PATH);

			// The cached remote configuration lives under the roaming application-data folder, not
			// next to the language lists in the user folder.
			var configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CylaniaTranslator");
			if (!Directory.Exists(configDir))
				Directory.CreateDirectory(configDir);

			// GetBackensterConfig writes its base64 cache here and reads it back when the server
			// cannot be reached.
			BACKENSTER_PATH = Path.Combine(configDir, BACKENSTER_PATH);
			// Process-wide ServicePointManager setting: it raises the number of simultaneous
			// connections per host for every WebClient in the process, which lets several model
			// downloads and API calls run in parallel against the same server.
			ServicePointManager.DefaultConnectionLimit = 100;
		}

		/// <summary>
		/// One client per in-flight download: DownloadItem adds the entry, the completion handler
		/// disposes the client and removes it, and PauseDownload and CancelDownload find the client
		/// through this map; lookups rely on the item's own equality.
		/// </summary>
		private readonly Dictionary<IDownloadItem, DownloadWebClient> _downloadClients = new Dictionary<IDownloadItem, DownloadWebClient>();

		/// <summary>
		/// Loaded by the constructor, changed only through AddInstalledItem and
		/// DeleteInstalledItem, which rewrite the JSON file after each change, and also handed to
		/// ConvertToLanguages so language entries can reflect what is installed.
		/// </summary>
		private List<InstalledItem> _installedItems = new List<InstalledItem>();

		/// <summary>
		/// Single serializer reused by every method here, including the background thread that
		/// Translate starts for unknown words.
		/// </summary>
		private readonly System.Web.Script.Serialization.JavaScriptSerializer _serializer = new System.Web.Script.Serialization.JavaScriptSerializer();

		#region Constructors

		public CylaniaTranslationService()
		{
			// A missing, unreadable or malformed file leaves the list empty; a file holding JSON
			// null makes Deserialize return null, ToList then throws, and the catch keeps the
			// empty list as well.
			try
			{
				if (File.Exists(INSTALLED_JSON_PATH))
				{
					var text = File.ReadAllText(INSTALLED_JSON_PATH);
					// Replaces the field's initial empty list with the persisted entries.
					_installedItems = _serializer.Deserialize<InstalledItem[]>(text).ToList();
				}
			}
			catch (Exception)
			{
			}
			// Registers this instance so code asking GSP for these three interfaces receives it;
			// the translation, dictionary and image interfaces the class also implements are not
			// registered here.
			GSP.Add<IOnlineTranslationService>(this);
			GSP.Add<IModelDownloader>(this);
			GSP.Add<IActivationService>(this);

			// Looks up a non-public CultureInfo property by name once; GetLocalizedLanguages reads
			// it to get a RegionInfo. If the running framework has no such property, GetProperty
			// returns null and GetLocalizedLanguages fails inside its catch, returning null.
			var cultureInfoType = typeof(System.Globalization.CultureInfo);
			_regionProperty = cultureInfoType.GetProperty("Region", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
		}

		#endregion Constructors

		#region Cylania Translatron Api
		/// <summary>
		/// Assigned in the constructor and only read by GetLocalizedLanguages.
		/// </summary>
		private System.Reflection.PropertyInfo _regionProperty;
		/// <summary>
		/// Download languages from Translatron api
		/// </summary>
		/// <returns>List of Language</returns>
		public List<Language> GetLanguages()
		{
			// Returns null when the reachability probe fails or a WebException occurs, which is
			// only recorded; every other failure, including the TranslateException raised below
			// for an error reply, is caught by the general handler and rethrown wrapped in a new
			// TranslateException.
			List<Language> retval = null;
			try
			{
				// Costs an extra round trip to the time endpoint before the two real requests.
				if (!CheckServerAvailable()) return null;

				string retfromapi = "";
				string tempretfromapi = "";

				using (var myWebClient = new CustomWebClient())
				{
					myWebClient.Encoding = Encoding.UTF8;
					myWebClient.Headers.Set("Authorization", BACKENSTER_H);
					string requestString = "https://service.example/v2/api/v3/getLanguages?platform=windowsDesktop&uuid=" + AppUuid;
					retfromapi = myWebClient.DownloadString(requestString);

					// Second request on the same client: the model list is fetched by POST with
					// version and platform form fields, after the language list arrived by GET.
					requestString = "https://service.example/v2/api/v3/languageModels?type=opennmt-desktop&platform=windowsDesktop&uuid=" + AppUuid;
					NameValueCollection reqparm = new NameValueCollection();
					reqparm.Add("version", "2");
					reqparm.Add("platform", PLATFORM_NAME);
					byte[] responsebytes = myWebClient.UploadValues(requestString, "POST", reqparm);
					tempretfromapi = Encoding.UTF8.GetString(responsebytes);
				}

				// Both bodies are parsed before either is checked; an empty or non-JSON body
				// throws here and ends in the general handler as a TranslateException.
				GetLanguagesResponse glr = _serializer.Deserialize<GetLanguagesResponse>(retfromapi);
				LanguageModelsResponse languageModels = _serializer.Deserialize<LanguageModelsResponse>(tempretfromapi);

				// Both replies must be free of errors; otherwise neither cache file is touched and
				// the previous lists remain on disk.
				if ((glr.Err == null) && (languageModels.Err == null))
				{
					// Merges server languages with model metadata and the locally installed items
					// into the returned list.
					retval = glr.ConvertToLanguages(languageModels, _installedItems);

					var canRecognizeSpeechOffline = SpeechHelper.GetOfflineRecognitionLangs();
					var canProduceVoiceOffline = SpeechHelper.GetOfflineSynthesizerLangs();
					// Offline speech flags are matched on the base language only: a TwoLetterCode
					// of "en-GB" is split at '-' and "en" is looked up in the recognition and
					// synthesis lists; blank codes are skipped.
					foreach (var lang in retval)
					{
						if (!string.IsNullOrWhiteSpace(lang.TwoLetterCode))
						{
							var parts = lang.TwoLetterCode.Split('-');
							var language = parts[0];
							if (canRecognizeSpeechOffline.Contains(language))
								lang.CanRecognizeSpeechOffline = true;
							if (canProduceVoiceOffline.Contains(language))
								lang.CanProduceVoiceOffline = true;
						}
					}
					// The raw server replies replace the cached files seeded by the static
					// constructor, only after both replies parsed without error.
					File.WriteAllText(LANG_LIST_PATH, retfromapi);
					File.WriteAllText(MODELS_JSON_PATH, tempretfromapi);
				}
				else
				{
					Console.WriteLine(glr.Err + "\n" + languageModels.Err);
					throw new TranslateException((glr.Err + "\n" + languageModels.Err), null, TranslateError.None);
				}
			}
			catch (WebException webEx)
			{
				// Prefers the server's error body over the exception message for the analytics
				// record; the exception is not rethrown, so callers get null.
				string errorText = webEx.Message;
				var errorResponse = webEx.Response;
				if (errorResponse != null)
				{
					using (Stream responseStream = errorResponse.GetResponseStream())
					{
						StreamReader reader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
						errorText = reader.ReadToEnd();
					}
				}

				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordWebError(webEx, errorText);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
				throw new TranslateException(ex.Message, ex, TranslateError.None);
			}
			return retval;
		}

		public List<Language> GetLocalizedLanguages()
		{
			// Unlike GetLanguages there is no reachability probe, and every failure, including an
			// error reply, is printed and swallowed, so the caller gets null rather than an
			// exception.
			List<Language> retval = null;
			try
			{
				string retfromapi = "";
				using (var myWebClient = new CustomWebClient())
				{
					myWebClient.Encoding = Encoding.UTF8;
					myWebClient.Headers.Set("Authorization", BACKENSTER_H);

					System.Globalization.CultureInfo ci = System.Threading.Thread.CurrentThread.CurrentCulture;
					var region = _regionProperty.GetValue(ci) as System.Globalization.RegionInfo;
					// Builds a language_REGION code from the current thread culture, for example a
					// de-DE culture gives "de" + "_" + "DE" = "de_DE"; a null region throws inside
					// the try and yields null.
					var code = ci.TwoLetterISOLanguageName + "_" + region.TwoLetterISORegionName;
					string requestString = "https://service.example/v2/api/v3/getLanguages?platform=windowsDesktop&all=true&code=" + code + "&uuid=" + AppUuid;
					retfromapi = myWebClient.DownloadString(requestString);
				}

				var response = _serializer.Deserialize<GetLanguagesResponse>(retfromapi);
				if (response.Err == null)
				{
					// Passing null for models and installed items means the result carries no
					// model or install information and no offline speech flags are set.
					retval = response.ConvertToLanguages(null, null).ToList();
				}
				else
				{
					// Thrown only to reach the catch below, which logs it and returns null.
					throw new TranslateException(response.Err ?? string.Empty, null, TranslateError.None);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
			}
			return retval;
		}

		/// <summary>
		/// Translate Text from one language to another
		/// </summary>
		/// <param name="text">Source text</param>
		/// <param name="sourceLanguageCode">Source language. if this value is auto-detection - We autodetect the requested language</param>
		/// <param name="targetLanguageCode">Translated language</param>
		/// <returns></returns>
		public TranslateResponse Translate(string text, string sourceLanguageCode, string targetLanguageCode)
		{
			// The default reply echoes the input as Result, and it is returned without any request
			// for blank text or equal codes, so "en" to "en" costs no network call; an unreachable
			// server instead yields null.
			TranslateResponse retval = new TranslateResponse { Result = text };
			if (string.IsNullOrWhiteSpace(text) || sourceLanguageCode == targetLanguageCode)
				return retval;
			try
			{
				// Checked before starting the background upload, so nothing is sent anywhere when
				// the server is down.
				if (!CheckServerAvailable()) return null;

				// Each call also flushes stored unknown words on a separate background thread that
				// runs alongside the translation request; IsBackground lets the process exit
				// without waiting for it, and the caller's cultures are copied onto it.
				new System.Threading.Thread(() =>
				   {
					   var storage = GSP.Get<IStorageService>();
					   var unknownWordsList = storage?.GetUnknownWords();
					   if (unknownWordsList != null && unknownWordsList.Count() > 0)
					   {
						   // Each stored entry is split on spaces into one request per word: Words
						   // "big red car" with To "de" becomes three requests for "big", "red"
						   // and "car", each to "de"; Distinct removes repeats according to
						   // UnknownWordRequest's own equality.
						   UnknownWordRequest[] data = unknownWordsList
							   .SelectMany(uw =>
							   {
								   string[] words = uw.Words.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
								   return words.Select(w => new UnknownWordRequest { word = w, to = uw.To });
							   })
							   .Distinct()
							   .ToArray();
						   SendUnknownWords(data);
						   // Storage is cleared once SendUnknownWords returns; because that method
						   // records its own failures instead of throwing, the stored words are
						   // cleared even when the upload did not succeed.
						   storage.ClearUnknownWords();
					   }
				   })
				{
					IsBackground = true,
					Name = "SendUnknownWords Thread",
					CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture,
					CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture
				}.Start();

				using (var myWebClient = new CustomWebClient())
				{
					myWebClient.Encoding = Encoding.UTF8;
					myWebClient.Headers.Set("Authorization", BACKENSTER_H);

					// The form always carries paid, platform and the fixed key value alongside the
					// target code; a null target is sent as an empty string.
					NameValueCollection reqparm = new NameValueCollection();
					reqparm.Add("paid", "1");
					reqparm.Add("platform", PLATFORM_NAME);
					reqparm.Add("key", "11111111");
					reqparm.Add("to", targetLanguageCode ?? string.Empty);
					// Text is trimmed before sending while the early-return check above used the
					// untrimmed text; the source code is sent only when non-blank, and
					// "auto-detection" is passed through unchanged here, unlike GetLexicalMeaning.
					reqparm.Add("text", text.Trim());
					if (!string.IsNullOrWhiteSpace(sourceLanguageCode))
						reqparm.Add("from", sourceLanguageCode ?? string.Empty);

					string requestString = "https://service.example/v2/api/v3/translate?platform=windowsDesktop&uuid=" + AppUuid;
					byte[] responsebytes = myWebClient.UploadValues(requestString, "POST", reqparm);
					string responseText = Encoding.UTF8.GetString(responsebytes);
					// An Err in the reply becomes the exception message with Result and Translator
					// appended when present, e.g. Err "limit", Result "x", Translator "y" gives
					// "limit, result: x, translator: y"; that exception is caught by the general
					// handler below, recorded, and rethrown wrapped.
					retval = _serializer.Deserialize<TranslateResponse>(responseText);
					if (retval?.Err != null)
					{
						var errorText = retval.Err;
						if (retval.Result != null)
							errorText += string.Format(", result: {0}", retval.Result);
						if (!string.IsNullOrWhiteSpace(retval.Translator))
							errorText += ", translator: " + retval.Translator;
						throw new TranslateException(errorText, null, TranslateError.None);
					}
					else if (string.IsNullOrWhiteSpace(retval?.TranslatedText))
					{
						var analytics = GSP.Get<IAnalyticsService>();
						analytics?.RecordLogicError($"Empty translate response");
					}
				}
			}
			catch (WebException webEx)
			{
				// The server's error body is parsed as JSON and its "err" value, when present,
				// becomes the exception message; a body that is not JSON makes Deserialize throw
				// from inside this handler, and that exception leaves the method instead of a
				// TranslateException.
				var response = webEx.Response;
				var errorText = webEx.Message;
				if (response != null)
				{
					using (Stream stream = response.GetResponseStream())
					{
						StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
						errorText = reader.ReadToEnd();
					}

					var error = _serializer.Deserialize<Dictionary<string, object>>(errorText);
					if (error != null && error.ContainsKey("err"))
						errorText = error["err"]?.ToString();
				}

				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordWebError(webEx, errorText);
				// Rethrown so callers of Translate see HTTP failures as TranslateException with
				// the WebException as inner exception.
				throw new TranslateException(errorText, webEx, TranslateError.None);
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
				throw new TranslateException(ex.Message, ex, TranslateError.None);
			}

			return retval;
		}

		public TranslateResponse TranslateArray(string[] textArray, string from, string to, int translateLimit, int rowCount = 20, int delayMsec = 50)
		{
			// Result defaults to the input array, which is what an empty input or equal source and
			// target codes return; From starts as the caller's code, so a non-blank from is never
			// replaced by the server's detected language.
			TranslateResponse retval = new TranslateResponse { From = from, Source = textArray, Result = textArray };
			List<object> resultArray = new List<object>();
			List<object> targetTransliterationArray = new List<object>();
			// Posts rows in batches of at most rowCount, while translateLimit caps the total
			// characters counted across the whole call; once the cap is reached, the remaining
			// rows are copied to the result untranslated instead of being sent.
			if (textArray == null || textArray.Length == 0 || @from == to)
				return retval;

			// Working copy from which each pass removes the rows it handled, so the loop ends when
			// it is empty.
			var texts = textArray.ToList();
			TranslateResponse translateResponse = null;
			using (var myWebClient = new WebClient())
			{
				myWebClient.Encoding = Encoding.UTF8;
				myWebClient.Headers.Set("Authorization", BACKENSTER_H);
				Dictionary<string, object> data = new Dictionary<string, object>();
				data.Add("platform", PLATFORM_NAME);
				if (!string.IsNullOrWhiteSpace(from))
					data.Add("from", from ?? string.Empty);
				data.Add("to", to ?? string.Empty);

				// Running character total over every row examined so far; it is never reset
				// between passes.
				int charCount = 0;
				while (texts.Count > 0)
				{
					translateResponse = null;
					try
					{
						// Candidate rows for this pass; fewer than rowCount near the end of the
						// input.
						var piece = texts.Take(rowCount).ToArray();
						// Example with translateLimit 10 and rowCount 2 for "abcd", "efgh",
						// "ijkl": pass one counts 4 and 8 and sends both; pass two counts 12,
						// which crosses the cap, so that row is counted but not added and the pass
						// posts whatever fit, here nothing; pass three finds 12 not below 10 and
						// copies "ijkl" through untranslated.
						if (charCount < translateLimit)
						{
							myWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";
							myWebClient.ResponseHeaders?.Clear();
							List<string> currentPiece = new List<string>();
							int count = Math.Min(rowCount, piece.Length);
							// A row that pushes the total over the limit still adds its length to
							// charCount, so every later pass takes the pass-through branch.
							for (int i = 0; i < count; i++)
							{
								charCount += piece[i].Length;
								if (charCount > translateLimit)
								{
									break;
								}
								currentPiece.Add(piece[i]);
							}

							// Assigned before the upload so that, if the request fails, the code
							// after the try can append exactly these rows untranslated.
							data["text"] = currentPiece.ToArray();
							var requestData = _serializer.Serialize(data);
							// Rows are removed before the request, so a failed batch is not
							// retried; its rows appear untranslated in the result.
							if (texts.Count >= currentPiece.Count)
								texts.RemoveRange(0, currentPiece.Count);
							else
								texts.Clear();
							// JSON body with text as an array, plus platform, to and optionally
							// from, posted to the translate endpoint with platform and uuid in the
							// query.
							var responseText = myWebClient.UploadString(TRANSLATE_URL + "?platform=" + PLATFORM_NAME + "&uuid=" + AppUuid, requestData);
							translateResponse = _serializer.Deserialize<TranslateResponse>(responseText);
						}
						else
						{
							// Pass-through branch: no request is made, and the rows stored in
							// data["text"] are appended unchanged below.
							data["text"] = piece;
							if (texts.Count >= rowCount)
								texts.RemoveRange(0, rowCount);
							else
								texts.Clear();
						}
					}
					catch (Exception ex)
					{
						var webEx = ex as WebException;
						if (webEx != null)
						{
							var response = webEx.Response;
							string errorText = "";
							if (response != null)
							{
								using (Stream stream = response.GetResponseStream())
								{
									StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
									errorText = reader.ReadToEnd();
								}
							}
						}
					}

					// Merging rule for the combined reply: TranslatedArray entries are appended in
					// batch order, From, Translator, TranslatorLink and Err keep the first
					// non-blank value any batch supplied, CacheUse is summed, and transliterations
					// are appended only when the batch returned an array.
					if (translateResponse != null && (object[])translateResponse.TranslatedArray != null)
					{
						resultArray.AddRange((object[])translateResponse.TranslatedArray);
						if (string.IsNullOrWhiteSpace(retval.From))
							retval.From = translateResponse.From;
						if (string.IsNullOrWhiteSpace(retval.Translator))
							retval.Translator = translateResponse.Translator;
						if (string.IsNullOrWhiteSpace(retval.TranslatorLink))
							retval.TranslatorLink = translateResponse.TranslatorLink;
						if (string.IsNullOrWhiteSpace(retval.Err))
							retval.Err = translateResponse.Err;
						retval.CacheUse += translateResponse.CacheUse;
						if (translateResponse.TargetTransliteration is object[])
						{
							targetTransliterationArray.AddRange(translateResponse.TargetTransliteration as object[]);
						}
					}
					else
						resultArray.AddRange(data["text"] as string[]);
					// Blocks the calling thread after every pass, including passes that made no
					// request; with 20 passes at the default 50 ms that adds a full second.
					Thread.Sleep(delayMsec);
				}
				retval.Result = resultArray.ToArray();
				retval.TargetTransliteration = targetTransliterationArray.ToArray();
			}
			return retval;
		}

		public async Task<string> TranslateDocument(string filePath, string sourceCode, string targetCode, int translateLimit)
		{
			// Returns the local path of the translated file, or an empty string when anything
			// fails; failures are only recorded, never thrown.
			string retfile = string.Empty;
			try
			{
				string ext = Path.GetExtension(filePath);

				byte[] data = File.ReadAllBytes(filePath);
				// The whole file is read into memory and sent base64-encoded inside one JSON text
				// message, so memory use grows with file size.
				string image = Convert.ToBase64String(data);

				string url = null;
				using (var webSocket = new System.Net.WebSockets.ClientWebSocket())
				{
					// Document translation goes over a WebSocket: one request message out, then a
					// stream of JSON status messages back until the final one.
					var uri = new Uri("wss://service.example/translateDocument");
					await webSocket.ConnectAsync(uri, CancellationToken.None);

					var request = new DocRequest
					{
						image = image,
						from = sourceCode,
						to = targetCode,
						platform = PLATFORM_NAME,
						extension = ext.Trim('.'),
						translateLimit = translateLimit,
						uuid = AppUuid
					};
					var requestJson = _serializer.Serialize(request);
					var buffer = Encoding.UTF8.GetBytes(requestJson);
					var segment = new ArraySegment<byte>(buffer);
					await webSocket.SendAsync(segment, System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None);

					System.Net.WebSockets.WebSocketReceiveResult result = null;
					// Collects 1024-byte frames into one message until EndOfMessage, then parses
					// it; messages whose type is not "finalResponse" are printed and skipped, and
					// the outer loop stops when the last frame carried no bytes, which includes a
					// close frame.
					do
					{
						var bufferResult = new ArraySegment<byte>(new byte[1024]);
						var message = new MemoryStream();
						do
						{
							result = await webSocket.ReceiveAsync(bufferResult, CancellationToken.None);
							message.Write(bufferResult.Array, 0, result.Count);
						} while (!result.EndOfMessage);
						var responseJson = Encoding.UTF8.GetString(message.ToArray());
						System.Console.WriteLine(responseJson);
						var obj = _serializer.Deserialize<DocResponse>(responseJson);
						// The final message's result is a server path; only that value is kept and
						// the socket is left by disposal.
						if (obj?.type == "finalResponse")
						{
							url = obj?.result?.ToString().Trim();
							break;
						}
					} while (result?.Count > 0);
				}

				if (!string.IsNullOrWhiteSpace(url))
				{
					// Keeps the second segment of the returned path, e.g. "docs/abc.pdf" gives
					// "abc.pdf"; a result without '/' throws IndexOutOfRangeException, which the
					// general handler records before returning an empty string.
					url = url.Split('/')[1];
					var path = "https://service.example/cylaniaParseDocumentStatic/" + url;
					string fileName = Path.GetFileNameWithoutExtension(filePath);
					var utcTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
					// Local name combines the input name, both codes, the current Unix time in
					// milliseconds and the input extension, e.g. "report.docx" from en to de at
					// 123 ms gives "report_en_de_123.docx" in the temp folder.
					var localFile = Path.Combine(GSP.Get<ISettingsService>().GetTempFolder(), $"{fileName}_{sourceCode}_{targetCode}_{utcTime}{ext}");
					using (var webClient = new WebClient())
					{
						webClient.DownloadFile(path, localFile);
					}
					retfile = localFile;
				}
			}
			catch (WebException webEx)
			{
				var response = webEx.Response as HttpWebResponse;
				if (response != null)
				{
					if (response.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream stream = response.GetResponseStream())
						{
							StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}

			return retfile;
		}

		/// <summary>
		/// Translate Image from one language to another
		/// </summary>
		/// <param name="filePath"></param>
		/// <param name="fromCode"></param>
		/// <param name="toCode"></param>
		/// <returns>TranslatedImage</returns>
		public TranslatedImage TranslateImage(string filePath, string fromCode, string toCode)
		{
			// Returns null when any step throws; a reply carrying Err is returned as parsed, with
			// FilePath left unset.
			TranslatedImage retval = null;
			try
			{
				byte[] fileData = null;

				using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
				{
					fileData = new byte[fs.Length];
					fs.Read(fileData, 0, fileData.Length);
					fs.Close();
				}
				

				Dictionary<string, object> reqparm = new Dictionary<string, object>();
				// The "auto-detection" source code is sent as null so the server detects the
				// language.
				reqparm.Add("from", (fromCode == "auto-detection"? null : fromCode));
				reqparm.Add("to", toCode);
				// The image is always labelled as a JPEG named recognition_image.jpg, whatever the
				// input file's real format.
				reqparm.Add("file", new FileUploader.FileParameter(fileData, "recognition_image.jpg", "image/jpeg"));
				
				string requestString = "https://service.example/v2/api/v3/parseImage?platform=windowsDesktop&uuid=" + AppUuid; // API URL address
				string userAgent = "fakeUserAgent";

				HttpWebResponse webResponse = FileUploader.MultipartFormDataPost(requestString, userAgent, reqparm);

				using (StreamReader stream = new StreamReader(webResponse.GetResponseStream()))
				{
					string value = stream.ReadToEnd();
					webResponse.Close();
					retval = _serializer.Deserialize<TranslatedImage>(value);
					
					if (retval != null && retval.Err == null)
					{
						// The reply's Result is a server-relative path; the rendered image is
						// downloaded from the model-file base and stored under temp\Images with
						// the same relative path, creating any subfolders it names.
						var remoteUri = LOAD_MODEL_FILE + retval.Result;
						var tempFolder = GSP.Get<ISettingsService>().GetTempFolder();
						var path = Path.Combine(tempFolder, "Images");
						if (!Directory.Exists(path))
							Directory.CreateDirectory(path);
						var fileName = Path.Combine(path, retval.Result);
						Directory.CreateDirectory(Path.GetDirectoryName(fileName));
						using (var client = new WebClient())
						{
							client.DownloadFile(new Uri(remoteUri), fileName);
						}
						// SVG results are rasterised with the Svg library and saved as PNG beside
						// the download; FilePath then points at the PNG and the SVG file stays on
						// disk.
						if (Path.GetExtension(fileName).ToLowerInvariant().Contains("svg"))
						{
							var svgDocument = SvgDocument.Open(fileName);
							fileName = Path.ChangeExtension(fileName, ".png");
							using (var bitmap = svgDocument.Draw())
								bitmap.Save(fileName, ImageFormat.Png);
						}
						retval.FilePath = fileName;
					}
				}

			}
			catch (WebException webEx)
			{
				HttpWebResponse response = webEx.Response as HttpWebResponse;
				if (response != null)
				{
					if (response.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream stream = response.GetResponseStream())
						{
							StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}

			return retval;
		}
				
		public string GetTextFromSpeech(byte[] data, string languageCode)
		{
			// Returns the recognised text, or null on any failure, including a reply that does not
			// parse.
			string retval = null;

			try
			{
				Dictionary<string, object> reqparm = new Dictionary<string, object>();
				reqparm.Add("lang", languageCode);
				reqparm.Add("file", new FileUploader.FileParameter(data, "audio.wav", "audio/wav"));

				// The audio is posted as a multipart WAV file together with the language code.
				string requestString = SPEECHT_TO_TEXT_URL + "?platform=" + PLATFORM_NAME + "&uuid=" + AppUuid; // API URL address
				string userAgent = "fakeUserAgent";

				HttpWebResponse webResponse = FileUploader.MultipartFormDataPost(requestString, userAgent, reqparm);

				using (StreamReader stream = new StreamReader(webResponse.GetResponseStream()))
				{
					string response = stream.ReadToEnd();
					webResponse.Close();
					StringResponse speechResponse = _serializer.Deserialize<StringResponse>(response);
					// A null parse result throws here and is recorded by the general handler,
					// giving null.
					retval = speechResponse.Result;
				}

			}
			catch (WebException webEx)
			{
				HttpWebResponse response = webEx.Response as HttpWebResponse;
				if (response != null)
				{
					if (response.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream stream = response.GetResponseStream())
						{
							StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}

			return retval;
		}

		/// <summary>
		/// TranslateUrl translate all text on webpage.
		/// </summary>
		/// <param name="url"></param>
		/// <param name="from"></param>
		/// <param name="to"></param>
		/// <param name="limit"></param>
		/// <returns></returns>
		public TranslateUrlResponse TranslateWebPage(string url, string from, string to, int limit)
		{
			TranslateUrlResponse retval = null;
			try
			{
				// The client is built with 60000 instead of the default the other calls use.
				using (var myWebClient = new CustomWebClient(60000))
				{
					myWebClient.Encoding = Encoding.UTF8;
					myWebClient.Headers.Set("Authorization", BACKENSTER_H);

					NameValueCollection reqparm = new NameValueCollection();
					reqparm.Add("url", url);
					reqparm.Add("to", to);
					reqparm.Add("character_limit", limit.ToString());
					reqparm.Add("platform", PLATFORM_NAME);
					// The uuid is sent twice, once in the form with its own fallback and once in
					// the query string through AppUuid.
					reqparm.Add("uuid", GSP.Get<ISettingsService>()?.GetAppUuid() ?? "windowsDesktopUuid");
					if (!string.IsNullOrWhiteSpace(from))
						reqparm.Add("from", (from ?? string.Empty));

					string requestString = "https://service.example/translateWebpageAPI?platform=windowsDesktop&uuid=" + AppUuid;
					byte[] responsebytes = myWebClient.UploadValues(requestString, "POST", reqparm);
					string responseFromServer = Encoding.UTF8.GetString(responsebytes);
					retval = _serializer.Deserialize<TranslateUrlResponse>(responseFromServer);
				}
			}
			catch (WebException webEx)
			{
				HttpWebResponse response = webEx.Response as HttpWebResponse;
				if (response != null)
				{
					if (response.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream stream = response.GetResponseStream())
						{
							StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}

			return retval;
		}

		/// <summary>
		/// Get sentences with Translatron.Translator service for selected word from texts store on server 
		/// </summary>
		/// <param name="word">word for looking</param>
		/// <param name="fromCode">source language</param>
		/// <param name="toCode">destination language</param>
		/// <returns>SentencesByWordResponse</returns>
		public SentencesByWordResponse GetSentencesByWord(string word, string fromCode, string toCode)
		{
			// Null, empty and one-character words return null without any request.
			if (string.IsNullOrEmpty(word) || word.Length <= 1)
				return null;

			SentencesByWordResponse sentencesByWordResponse = null;
			try
			{
				// An unreachable server returns null rather than throwing.
				if (!CheckServerAvailable()) return null;
				using (var myWebClient = new CustomWebClient())
				{
					myWebClient.Encoding = Encoding.UTF8;
					myWebClient.Headers.Set("Authorization", BACKENSTER_H);

					// Only the word is URL-escaped; the language codes are inserted into the query
					// as given.
					var requestString = $"https://service.example/v2/api/v3/getSentencesByWord?from={fromCode}&to={toCode}&word={Uri.EscapeDataString(word)}&platform=windowsDesktop&uuid={AppUuid}";
					var responseText = myWebClient.DownloadString(requestString);
					sentencesByWordResponse = _serializer.Deserialize<SentencesByWordResponse>(responseText);
					if (sentencesByWordResponse.Err != null)
					{
						var errorText = sentencesByWordResponse.Err;
						throw new TranslateException(errorText, null, TranslateError.None);
					}
				}

			}
			catch (Exception ex)
			{
				// Every failure, including the TranslateException raised above for an error reply,
				// is wrapped again, so the message survives but the inner exception may itself be
				// a TranslateException.
				throw new TranslateException(ex.Message, ex, TranslateError.None);
			}

			return sentencesByWordResponse;
		}

		public LexicalMeaningResponse GetLexicalMeaning(string word, string fromCode, string toCode)
		{
			// Unlike most methods here, errors are always rethrown as TranslateException; null is
			// returned only when the server is unreachable.
			LexicalMeaningResponse retval = null;
			try
			{
				if (!CheckServerAvailable()) return null;
				using (var myWebClient = new CustomWebClient())
				{
					myWebClient.Encoding = Encoding.UTF8;
					myWebClient.Headers.Set("Authorization", BACKENSTER_H);

					NameValueCollection reqparm = new NameValueCollection();
					reqparm.Add("word", word);
					// "auto-detection" becomes null, leaving detection of the source language to
					// the server.
					reqparm.Add("from", (fromCode == "auto-detection" ? null : fromCode));
					reqparm.Add("to", toCode);
					reqparm.Add("platform", PLATFORM_NAME);

					string requestString = GET_LEXICAL_MEANING_URL + "?platform=" + PLATFORM_NAME + "&uuid=" + AppUuid;
					byte[] responsebytes = myWebClient.UploadValues(requestString, "POST", reqparm);
					string responseText = Encoding.UTF8.GetString(responsebytes);
					retval = _serializer.Deserialize<LexicalMeaningResponse>(responseText);
					if (retval.Err != null)
					{
						var errorText = retval.Err;
						throw new TranslateException(errorText, null, TranslateError.None);
					}
				}
			}
			catch (WebException webEx)
			{
				var response = webEx.Response;
				var errorText = webEx.Message;
				if (response != null)
				{
					using (Stream stream = response.GetResponseStream())
					{
						StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
						errorText = reader.ReadToEnd();
					}

					// The error body is expected in the same JSON shape as a success, and its Err
					// becomes the message; a non-JSON body throws from this handler instead.
					retval = _serializer.Deserialize<LexicalMeaningResponse>(errorText);
					errorText = retval.Err;
				}
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordWebError(webEx, $"Word: {word}, error: {errorText}");
				throw new TranslateException(errorText, webEx, TranslateError.None);
			}
			catch (Exception ex)
			{
				throw new TranslateException(ex.Message, ex, TranslateError.None);
			}
			return retval;
		}

		public IEnumerable GetWordDictionary(string word, string langCode)
		{
			// Words shorter than three characters return null without a request: "ab" gives null,
			// "abc" is looked up.
			if (string.IsNullOrEmpty(word) || word.Length < 3)
				return null;

			IEnumerable data = null;
			Dictionary<string, object> dict = null;
			try
			{
				if (!CheckServerAvailable()) return null;
				using (var myWebClient = new CustomWebClient())
				{
					myWebClient.Encoding = Encoding.UTF8;
					myWebClient.Headers.Set("Authorization", BACKENSTER_H);

					string requestString = $"https://service.example/v2/api/v3/wordDictionary?platform={PLATFORM_NAME}&text={Uri.EscapeDataString(word)}&lang={langCode}&uuid=" + AppUuid;
					string responseText = myWebClient.DownloadString(requestString);
					dict = _serializer.Deserialize<Dictionary<string, object>>(responseText);
					if (dict != null && dict.ContainsKey("err") && dict["err"] != null)
					{
						string errorText = dict["err"].ToString();
						Console.WriteLine(errorText);
						throw new TranslateException(errorText, null, TranslateError.None);
					}
					// Only the "result" member is returned, and only when it is IEnumerable; any
					// other shape gives null.
					data = dict != null && dict.ContainsKey("result") && dict["result"] != null ? dict["result"] as IEnumerable : null;
				}
			}
			catch (WebException webEx)
			{
				var response = webEx.Response;
				var errorText = webEx.Message;
				if (response != null)
				{
					using (Stream stream = response.GetResponseStream())
					{
						StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
						errorText = reader.ReadToEnd();
					}
					dict = _serializer.Deserialize<Dictionary<string, object>>(errorText);
					if (dict != null && dict.ContainsKey("err") && dict["err"] != null)
						errorText = dict["err"].ToString();
				}
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordWebError(webEx, $"Word: {word}, error: {errorText}");
				throw new TranslateException(errorText, webEx, TranslateError.None);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
				throw new TranslateException(ex.Message, ex, TranslateError.None);
			}
			return data;
		}

		/// <summary>
		/// Возврашает true, если есть доступ 
		/// </summary>
		/// <returns></returns> 
		public bool CheckServerAvailable()
		{
			// Any exception, including an HTTP error status or a connection failure, counts as
			// unreachable; every method that calls this first therefore makes two round trips per
			// operation.
			bool retval = false;
			try
			{
				using (CustomWebClient client = new CustomWebClient(6000))
				{
					client.Headers.Set("Authorization", BACKENSTER_H);
					// Opening the response stream is enough to prove reachability; it is disposed
					// without reading the body.
					using (client.OpenRead(TIME_URL))
					{
						retval = true;
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
				retval = false;
			}
			return retval;
		}

		public byte[] ConvertDocument(string filePath, string targetFormat)
		{
			byte[] result = null;
			try
			{
				// A missing input file returns null without touching the network.
				if (!File.Exists(filePath))
					return result;
				byte[] fileData = null;
				using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
				{
					fileData = new byte[fs.Length];
					fs.Read(fileData, 0, fileData.Length);
					fs.Close();
				}

				Dictionary<string, object> reqparm = new Dictionary<string, object>();
				reqparm.Add("to", targetFormat);
				string extension = Path.GetExtension(filePath).Trim('.');
				// The upload is named document.<ext> with a content type of document/<ext>, e.g.
				// "a.pdf" is sent as "document.pdf" with "document/pdf".
				reqparm.Add("file", new FileUploader.FileParameter(fileData, "document." + extension, "document/" + extension));
				string requestString = "https://service.example/cylaniaConvertDocument?platform=windowsDesktop&uuid=" + AppUuid; // API URL address
				string userAgent = "fakeUserAgent";
				using (HttpWebResponse webResponse = FileUploader.MultipartFormDataPost(requestString, userAgent, reqparm))
				{
					using (Stream responseStream = webResponse.GetResponseStream())
					{
						using (MemoryStream memStream = new MemoryStream())
						{
							responseStream.CopyTo(memStream);
							// Whatever the server returns with a success status is handed back as
							// bytes; the body is not checked for a JSON error.
							result = memStream.ToArray();
						}
					}
				}
			}
			catch (WebException webEx)
			{
				var resp = webEx.Response as HttpWebResponse;
				if (resp != null)
				{
					if (resp.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream stream = resp.GetResponseStream())
						{
							StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}

			return result;
		}

		public void SendUnknownWords(UnknownWordRequest[] data)
		{
			try
			{
				using (var myWebClient = new CustomWebClient())
				{
					myWebClient.Encoding = Encoding.UTF8;
					myWebClient.Headers.Set("Authorization", BACKENSTER_H);
					// The whole array is serialised to one JSON string and sent as the single form
					// field "data".
					var json = _serializer.Serialize(data);
					NameValueCollection reqparm = new NameValueCollection();
					reqparm.Add("data", json);
					reqparm.Add("platform", PLATFORM_NAME);
					string requestString = SEND_UNKNOWN_WORDS_URL + "?platform=" + PLATFORM_NAME + "&uuid=" + AppUuid;
					// The reply body is ignored; failures are recorded and swallowed, so
					// Translate's background thread never sees them.
					myWebClient.UploadValues(requestString, "POST", reqparm);
				}
			}
			catch (WebException webEx)
			{
				var response = webEx.Response as HttpWebResponse;
				if (response != null)
				{
					if (response.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream stream = response.GetResponseStream())
						{
							StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}
		}

		#endregion Cylania Translatron Api

		public byte[] GetSpeechFromText(string text, string languageCode, int voiceSpeed)
		{
			byte[] data = null;
			// Null or empty text returns null without a request; every failure is recorded and
			// also yields null, so this method never throws to its caller.
			if (string.IsNullOrEmpty(text))
				return data;
			try
			{
				using (var myWebClient = new CustomWebClient())
				{
					myWebClient.Encoding = Encoding.UTF8;
					myWebClient.Headers.Set("Authorization", BACKENSTER_H);

					// Speed is sent as a percentage string, e.g. voiceSpeed 120 gives rate=120%;
					// only the text is URL-escaped.
					string requestString = string.Format($"{TEXT_TO_SPEECH_URL}?platform={PLATFORM_NAME}&lang={languageCode}&text={Uri.EscapeDataString(text)}&uuid={AppUuid}&rate={voiceSpeed}%");

					byte[] responsebytes = myWebClient.DownloadData(requestString);

					string responseText = Encoding.UTF8.GetString(responsebytes);
					// Audio and error replies share one endpoint, so the bytes are decoded as
					// UTF-8 and searched for "err"; only a body that parses as JSON with an "err"
					// key is treated as an error, otherwise the bytes are returned as audio.
					if (responseText.Contains("err"))
					{
						string error = null;
						try
						{
							var obj = _serializer.Deserialize<Dictionary<string, object>>(responseText);
							// A missing key throws KeyNotFoundException, which the empty catch
							// absorbs, so the reply is treated as audio.
							error = obj?["err"].ToString();
						}
						catch { }
						if (error != null)
							throw new TranslateException(error, null, TranslateError.None);
					}
					data = responsebytes;
				}
			}
			catch (WebException webEx)
			{
				var response = webEx.Response as HttpWebResponse;
				if (response != null)
				{
					if (response.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream stream = response.GetResponseStream())
						{
							StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}

			return data;
		}

		#region Cylania Dictionary
		public bool SuggestTranslation(string from, string to, string source, string translatedText, string target, string translatorName)
		{
			// True only when the reply text, lowercased, contains "ok" in double quotes, so
			// {"status":"OK"} counts as success; an empty reply or any failure gives false.
			bool retval = false;
			try
			{
				using (var myWebClient = new CustomWebClient())
				{
					myWebClient.Encoding = Encoding.UTF8;
					myWebClient.Headers.Set("Authorization", BACKENSTER_H);

					NameValueCollection reqparm = new NameValueCollection();
					reqparm.Add("from", (from == "auto-detection" ? null : from));
					reqparm.Add("to", to);
					reqparm.Add("source", source);
					reqparm.Add("translatedText", translatedText);
					reqparm.Add("target", target);
					reqparm.Add("translatorName", translatorName);
					reqparm.Add("uuid", GSP.Get<ISettingsService>()?.GetAppUuid() ?? "windowsDesktopUuid");
					reqparm.Add("platform", PLATFORM_NAME);

					string requestString = SUGGEST_TRANSLATE_URL + "?platform=" + PLATFORM_NAME + "&uuid=" + AppUuid;
					byte[] responsebytes = myWebClient.UploadValues(requestString, "POST", reqparm);
					string responseText = Encoding.UTF8.GetString(responsebytes);
					if (!string.IsNullOrWhiteSpace(responseText))
					{
						retval = responseText.ToLowerInvariant().Contains("\"ok\"");
					}
				}
			}
			catch (WebException webEx)
			{
				var response = webEx.Response as HttpWebResponse;
				if (response != null)
				{
					if (response.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream stream = response.GetResponseStream())
						{
							StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}

			return retval;
		}

		public async Task<long> AddFavourite(long time, string textFrom, string textTo, string languageFrom, string languageTo)
		{
			// Returns the server id of the new favourite, or 0 when no user is logged in, the
			// reply lacks Data, or the request fails.
			long retval = 0;
			try
			{
				var settingsService = GSP.Get<ISettingsService>();
				var loginToken = settingsService?.GetLoginToken();

				// Without a stored login token nothing is sent.
				if (!string.IsNullOrWhiteSpace(loginToken))
				{
					using (var webClient = new CustomWebClient())
					{
						webClient.Encoding = Encoding.UTF8;
						webClient.Headers.Set("Authorization", "bearer " + loginToken);

						NameValueCollection reqparm = new NameValueCollection();
						reqparm.Add("time", time.ToString());
						reqparm.Add("textFrom", textFrom);
						reqparm.Add("textTo", textTo);
						reqparm.Add("languageFrom", languageFrom);
						reqparm.Add("languageTo", languageTo);

						string requestString = FAVOUIRITE_URL + "?platform=" + PLATFORM_NAME + "&uuid=" + AppUuid;
						byte[] responsebytes = await webClient.UploadValuesTaskAsync(requestString, "POST", reqparm);
						string responseText = Encoding.UTF8.GetString(responsebytes);
						if (!string.IsNullOrWhiteSpace(responseText))
						{
							var response = _serializer.Deserialize<FavouritesResponse>(responseText);
							// The id is later passed to DeleteFavourite, which refuses ids of zero
							// or less.
							retval = response?.Data != null ? response.Data.Id : 0;
						}
					}
				}
			}
			catch (WebException webEx)
			{
				var errorResponse = webEx.Response as HttpWebResponse;
				if (errorResponse != null)
				{
					if (errorResponse.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream responseStream = errorResponse.GetResponseStream())
						{
							StreamReader reader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}
			return retval;
		}

		public async Task<bool> DeleteFavourite(long id)
		{
			// Non-positive ids, including the 0 that AddFavourite returns on failure, give false
			// without a request.
			if (id <= 0)
				return false;

			bool retval = false;
			try
			{
				var settingsService = GSP.Get<ISettingsService>();
				var loginToken = settingsService?.GetLoginToken();

				if (!string.IsNullOrWhiteSpace(loginToken))
				{
					using (var webClient = new CustomWebClient())
					{
						webClient.Encoding = Encoding.UTF8;
						webClient.Headers.Set("Authorization", "bearer " + loginToken);

						NameValueCollection reqparm = new NameValueCollection();
						string requestString = $"{FAVOUIRITE_URL}/{id}?platform={PLATFORM_NAME}&uuid={AppUuid}";
						// The DELETE is issued through UploadValuesTaskAsync with an empty form;
						// the id travels in the path.
						byte[] responsebytes = await webClient.UploadValuesTaskAsync(requestString, "DELETE", reqparm);
						string responseText = Encoding.UTF8.GetString(responsebytes);
						if (!string.IsNullOrWhiteSpace(responseText))
						{
							// Success is detected by text: the reply uppercased must contain
							// OPERATION__DONE with two underscores, so "operation__done" also
							// matches.
							retval = responseText.ToUpperInvariant().Contains("OPERATION__DONE");
						}
					}
				}
			}
			catch (WebException webEx)
			{
				var errorResponse = webEx.Response as HttpWebResponse;
				if (errorResponse != null)
				{
					if (errorResponse.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream responseStream = errorResponse.GetResponseStream())
						{
							StreamReader reader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}
			return retval;
		}

		public async Task<FavouritesResponse> GetFavourites(int limit, long time)
		{
			// Returns null when no user is logged in, when the reply is empty, or on failure;
			// limit and time are passed through as query values.
			FavouritesResponse response = null;
			try
			{
				var settingsService = GSP.Get<ISettingsService>();
				var loginToken = settingsService?.GetLoginToken();

				// Both favourites calls are skipped entirely without a login token, returning
				// their defaults.
				if (!string.IsNullOrWhiteSpace(loginToken))
				{
					using (var webClient = new CustomWebClient())
					{
						webClient.Encoding = Encoding.UTF8;
						webClient.Headers.Set("Authorization", "bearer " + loginToken);

						string requestString = $"{FAVOUIRITES_URL}?limit={limit}&time={time}&platform={PLATFORM_NAME}&uuid={AppUuid}";
						string responseText = await webClient.DownloadStringTaskAsync(requestString);
						if (!string.IsNullOrWhiteSpace(responseText))
							response = _serializer.Deserialize<FavouritesResponse>(responseText);
					}
				}
			}
			catch (WebException webEx)
			{
				var errorResponse = webEx.Response as HttpWebResponse;
				if (errorResponse != null)
				{
					if (errorResponse.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream responseStream = errorResponse.GetResponseStream())
						{
							StreamReader reader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}

			return response;
		}

		public CrossPromotionsResponse GetCrossPromotionList()
		{
			CrossPromotionsResponse retval = null;
			try
			{
				using (var myWebClient = new CustomWebClient())
				{
					myWebClient.Encoding = Encoding.UTF8;
					myWebClient.Headers.Set("Authorization", BACKENSTER_H);
					// Language falls back to "en" unless the culture is in BackensterLangs.
					var cult = System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
					if (!BackensterLangs.Contains(cult))
						cult = "en";
					NameValueCollection reqparm = new NameValueCollection();
					reqparm.Add("appKey", BACKENSTER_KEY);
					reqparm.Add("uuid", GSP.Get<ISettingsService>()?.GetAppUuid() ?? "windowsDesktopUuid");
					reqparm.Add("language", cult);


					byte[] responsebytes = myWebClient.UploadValues(CROSS_PROMOTIONS_URL, "POST", reqparm);
					var responseText = Encoding.UTF8.GetString(responsebytes);

					if (!string.IsNullOrWhiteSpace(responseText))
					{
						retval = _serializer.Deserialize<CrossPromotionsResponse>(responseText);
					}
				}
			}
			catch (WebException webEx)
			{
				HttpWebResponse response = webEx.Response as HttpWebResponse;
				if (response != null)
				{
					if (response.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream stream = response.GetResponseStream())
						{
							StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}

			return retval;
		}
		#endregion Dictionary

		#region Backenster
		public BackensterResponse GetBackensterConfig()
		{
			// Returns the cached configuration when the probe says the server is down, a fresh one
			// otherwise, and null when neither is available.
			BackensterResponse retval = null;
			try
			{
				if (!CheckServerAvailable())
				{
					if (File.Exists(BACKENSTER_PATH))
					{
						// The cache holds the server's raw reply as base64, decoded through the
						// FromBase64 extension; it is the text as received, so UpdatedTime is not
						// stamped when loading from the file.
						var text = File.ReadAllText(BACKENSTER_PATH).FromBase64();
						retval = _serializer.Deserialize<BackensterResponse>(text);
					}
				}
				else
				{
					using (var myWebClient = new CustomWebClient())
					{
						myWebClient.Encoding = Encoding.UTF8;
						NameValueCollection reqparm = new NameValueCollection();
						reqparm.Add("appKey", BACKENSTER_KEY);
						reqparm.Add("uuid", AppUuid);
						byte[] responsebytes = myWebClient.UploadValues(BACKENSTER_URL, "POST", reqparm);
						string responseText = Encoding.UTF8.GetString(responsebytes);
						if (responseText != null)
						{
							retval = _serializer.Deserialize<BackensterResponse>(responseText);
							if (retval.Err == null)
							{
								// Stamped with local time after parsing and before caching, so the
								// written file does not contain this value; a reply without Config
								// throws here, the catch records it, the parsed object is still
								// returned, and the cache is not updated.
								retval.Config.UpdatedTime = DateTime.Now;
								File.WriteAllText(BACKENSTER_PATH, responseText.ToBase64());
							}
						}
					}
				}
			}
			catch (WebException webEx)
			{
				var response = webEx.Response as HttpWebResponse;
				if (response != null)
				{
					if (response.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream stream = response.GetResponseStream())
						{
							StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}

			return retval;
		}

		public VersionResponse GetVersionUpdate()
		{
			VersionResponse retval = null;
			try
			{
				// Like GetBackensterConfig and GetNews, this sends no Authorization header; the
				// key, uuid and language form fields identify the app.
				using (WebClient myWebClient = new CustomWebClient())
				{
					myWebClient.Encoding = Encoding.UTF8;
					NameValueCollection reqparm = new NameValueCollection();
					reqparm.Add("appKey", BACKENSTER_KEY);
					reqparm.Add("uuid", AppUuid);
					var cult = System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
					if (!BackensterLangs.Contains(cult))
						cult = "en";
					reqparm.Add("language", cult);

					byte[] responsebytes = myWebClient.UploadValues(VERSION_UPDATE_URL, "POST", reqparm);
					string responseText = Encoding.UTF8.GetString(responsebytes);
					if (responseText != null)
					{
						retval = _serializer.Deserialize<VersionResponse>(responseText);
					}
				}
			}
			catch (WebException webEx)
			{
				HttpWebResponse response = webEx.Response as HttpWebResponse;
				if (response != null)
				{
					if (response.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream stream = response.GetResponseStream())
						{
							StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}

			return retval;
		}

		public NewsResponse GetNews()
		{
			NewsResponse retval = null;
			try
			{
				// Uses a plain WebClient without setting Encoding, which has no effect here
				// because the reply bytes are decoded as UTF-8 directly.
				using (var myWebClient = new System.Net.WebClient())
				{
					NameValueCollection reqparm = new NameValueCollection();
					reqparm.Add("appKey", BACKENSTER_KEY);
					reqparm.Add("uuid", AppUuid);
					var cult = System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
					if (!BackensterLangs.Contains(cult))
						cult = "en";
					reqparm.Add("language", cult);

					byte[] responsebytes = myWebClient.UploadValues(NEWS_URL, "POST", reqparm);
					string responseText = Encoding.UTF8.GetString(responsebytes);
					if (responseText != null)
					{
						retval = _serializer.Deserialize<NewsResponse>(responseText);
					}
				}
			}
			catch (WebException webEx)
			{
				// Unlike the neighbouring handlers this one records every error status, including
				// 304 Not Modified.
				var response = webEx.Response;
				if (response != null)
				{
					using (Stream stream = response.GetResponseStream())
					{
						StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
						var errorText = reader.ReadToEnd();
						var analytics = GSP.Get<IAnalyticsService>();
						analytics?.RecordWebError(webEx, errorText);
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}

			return retval;
		}

		public DateTime GetActualUtcTime()
		{
			// Starts from the local machine clock, which is returned unchanged on any failure or
			// error reply.
			DateTime retval = DateTime.UtcNow;
			try
			{
				using (var myWebClient = new CustomWebClient(2000))
				{
					myWebClient.Encoding = Encoding.UTF8;
					myWebClient.Headers.Set("Authorization", BACKENSTER_H);
					string responseText = myWebClient.DownloadString(TIME_URL);
					var timeResponse = _serializer.Deserialize<TimeResponse>(responseText);
					// The server time is used only when Result is present and Err is blank.
					if (timeResponse?.Result != null && string.IsNullOrWhiteSpace(timeResponse.Err))
					{
						// Result.Time is Unix milliseconds, converted to UTC by the helper; 1000
						// would mean one second after the Unix epoch.
						retval = Extensions.GetUtcTimeFromUnixMilliseconds(timeResponse.Result.Time);
					}
				}
			}
			catch (WebException webEx)
			{
				var response = webEx.Response as HttpWebResponse;
				if (response != null)
				{
					if (response.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream stream = response.GetResponseStream())
						{
							StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}

			return retval;
		}
		#endregion

		#region Serial key activation
		public async Task<ActivationResponse> ActivateSerialKey(string serialKey)
		{
			// Returns the parsed activation reply, or null on any failure; failures here are not
			// recorded to analytics.
			ActivationResponse activationResponse = null;
			try
			{
				var settingsService = GSP.Get<ISettingsService>();
				var token = settingsService.GetLoginToken();
				var uuid = AppUuid;
				using (var webClient = new CustomWebClient())
				{
					webClient.Encoding = Encoding.UTF8;
					// A logged-in user activates with their bearer token; otherwise the shared
					// basic header is used.
					webClient.Headers.Set("Authorization", string.IsNullOrWhiteSpace(token) ? CYLANIA_H : "bearer " + token);
					NameValueCollection reqparm = new NameValueCollection();
					reqparm.Add("serialKey", serialKey);
					reqparm.Add("platform", PLATFORM_NAME);
					reqparm.Add("uuid", uuid);
					byte[] responsebytes = await webClient.UploadValuesTaskAsync(SERIAL_CHECK_URL, "POST", reqparm);
					string responseText = Encoding.UTF8.GetString(responsebytes);
					activationResponse = _serializer.Deserialize<ActivationResponse>(responseText);
				}
			}
			catch (WebException webEx)
			{
				// The error body is read into a local value and the method then returns null.
				string errorText = webEx.Message;
				var errorResponse = webEx.Response;
				if (errorResponse != null)
				{
					using (Stream responseStream = errorResponse.GetResponseStream())
					{
						StreamReader reader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
						errorText = reader.ReadToEnd();
					}
				}
			}
			catch (Exception)
			{
			}
			return activationResponse;
		}
		#endregion
		#region Account functions

		public async Task<LoginResponse> RegisterUser(string username, string email, string password)
		{
			// Returns the parsed reply, or null if the request fails.
			LoginResponse response = null;
			try
			{
				using (var webClient = new CustomWebClient())
				{
					webClient.Encoding = Encoding.UTF8;
					webClient.Headers.Set("Authorization", CYLANIA_H);
					NameValueCollection reqparm = new NameValueCollection();
					reqparm.Add("email", email);
					reqparm.Add("password", password);
					reqparm.Add("uuid", AppUuid);
					reqparm.Add("platform", PLATFORM_NAME);
					reqparm.Add("role", "preCustomer");
					reqparm.Add("username", username ?? string.Empty);
					byte[] responsebytes = await webClient.UploadValuesTaskAsync(REGISTER_URL, "POST", reqparm);
					string responseText = Encoding.UTF8.GetString(responsebytes);
					response = _serializer.Deserialize<LoginResponse>(responseText);
					var settingsService = GSP.Get<ISettingsService>();
					// Whatever the reply holds is saved at once, so a reply without Data passes
					// null token and user to SaveLoginToken.
					settingsService?.SaveLoginToken(response?.Data?.BearerToken, response?.Data?.User);
				}
			}
			catch (WebException webEx)
			{
				var errorResponse = webEx.Response as HttpWebResponse;
				if (errorResponse != null)
				{
					if (errorResponse.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream responseStream = errorResponse.GetResponseStream())
						{
							StreamReader reader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}
			return response;
		}

		public async Task<LoginResponse> RecoverPassword(string email)
		{
			// No local state changes; the caller receives the parsed reply or null.
			LoginResponse response = null;
			try
			{
				using (var webClient = new CustomWebClient())
				{
					webClient.Encoding = Encoding.UTF8;
					webClient.Headers.Set("Authorization", CYLANIA_H);
					NameValueCollection reqparm = new NameValueCollection();
					reqparm.Add("email", email);
					reqparm.Add("uuid", AppUuid);
					reqparm.Add("platform", PLATFORM_NAME);
					byte[] responsebytes = await webClient.UploadValuesTaskAsync(RECOVER_PASSWORD_URL, "POST", reqparm);
					string responseText = Encoding.UTF8.GetString(responsebytes);
					response = _serializer.Deserialize<LoginResponse>(responseText);
				}
			}
			catch (WebException webEx)
			{
				var errorResponse = webEx.Response as HttpWebResponse;
				if (errorResponse != null)
				{
					if (errorResponse.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream responseStream = errorResponse.GetResponseStream())
						{
							StreamReader reader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}
			return response;
		}

		public async Task<LoginResponse> Login(string email, string password)
		{
			LoginResponse response = null;
			try
			{
				// Read without the AppUuid fallback, so the profile request below can carry a
				// different uuid from the login form when settings return null.
				var uuid = GSP.Get<ISettingsService>().GetAppUuid();
				using (var webClient = new CustomWebClient())
				{
					webClient.Encoding = Encoding.UTF8;
					webClient.Headers.Set("Authorization", CYLANIA_H);
					NameValueCollection reqparm = new NameValueCollection();
					reqparm.Add("email", email);
					reqparm.Add("password", password);
					reqparm.Add("uuid", AppUuid);
					reqparm.Add("platform", PLATFORM_NAME);

					byte[] responsebytes = await webClient.UploadValuesTaskAsync(LOGIN_URL, "POST", reqparm);
					string responseText = Encoding.UTF8.GetString(responsebytes);
					response = _serializer.Deserialize<LoginResponse>(responseText);
				}

				// Second step: with a token in hand, the user profile is fetched and, when
				// present, replaces the user object returned by login.
				if (!string.IsNullOrWhiteSpace(response?.Data?.BearerToken))
				{
					using (var webClient = new CustomWebClient())
					{
						webClient.Headers.Set("Authorization", "bearer " + response?.Data?.BearerToken);
						string requestString = USER_URL + "?platform=windowsDesktop&uuid=" + uuid;
						string responseText = await webClient.DownloadStringTaskAsync(requestString);
						if (!string.IsNullOrWhiteSpace(responseText))
						{
							var userResponse = _serializer.Deserialize<UserResponse>(responseText);
							if (userResponse?.Data != null)
								response.Data.User = userResponse?.Data;
						}
					}
				}
				var settingsService = GSP.Get<ISettingsService>();
				// Saving happens only after both steps; if the profile request throws, the handler
				// records it and the returned reply carries a token that was never saved, and a
				// reply without Data throws here for the same result.
				settingsService?.SaveLoginToken(response?.Data.BearerToken, response?.Data?.User);
			}
			catch (WebException webEx)
			{
				var errorResponse = webEx.Response as HttpWebResponse;
				if (errorResponse != null)
				{
					if (errorResponse.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream responseStream = errorResponse.GetResponseStream())
						{
							StreamReader reader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}
			return response;
		}

		public async Task<bool> Logout()
		{
			// True only when the server's parsed StatusCode is 200.
			bool retval = false;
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
						NameValueCollection reqparm = new NameValueCollection();
						byte[] responsebytes = await webClient.UploadValuesTaskAsync(LOGOUT_URL, "POST", reqparm);
						string responseText = Encoding.UTF8.GetString(responsebytes);
						var response = _serializer.Deserialize<LoginResponse>(responseText);
						// A null parse result throws here before the local token is cleared.
						retval = response.StatusCode == 200;
					}
				}
				// The local token is cleared whether or not a server call was made or succeeded,
				// but not when an exception leaves the try first, in which case the stored token
				// remains.
				settingsService.SaveLoginToken(string.Empty, null);
			}
			catch (WebException webEx)
			{
				var errorResponse = webEx.Response as HttpWebResponse;
				if (errorResponse != null)
				{
					if (errorResponse.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream responseStream = errorResponse.GetResponseStream())
						{
							StreamReader reader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}
			return retval;
		}

		public async Task<UserResponse> GetUserInfo()
		{
			// Returns null when no user is logged in or on failure; nothing is saved locally here.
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
						string requestString = USER_URL + "?platform=windowsDesktop&uuid=" + uuid;
						string responseText = await webClient.DownloadStringTaskAsync(requestString);
						if (!string.IsNullOrWhiteSpace(responseText))
							response = _serializer.Deserialize<UserResponse>(responseText);
					}
				}
			}
			catch (WebException webEx)
			{
				var errorResponse = webEx.Response as HttpWebResponse;
				if (errorResponse != null)
				{
					if (errorResponse.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream responseStream = errorResponse.GetResponseStream())
						{
							StreamReader reader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}

			return response;
		}
		#endregion

		#region GuestToken
		public async Task<string> GetGuestToken()
		{
			// An empty string means no token was obtained.
			string token = string.Empty;
			try
			{
				var uuid = AppUuid;
				using (var webClient = new CustomWebClient())
				{
					webClient.Encoding = Encoding.UTF8;
					webClient.Headers.Set("Authorization", CYLANIA_H);
					NameValueCollection reqparm = new NameValueCollection();
					reqparm.Add("uuid", uuid);
					reqparm.Add("platform", PLATFORM_NAME);
					byte[] responsebytes = await webClient.UploadValuesTaskAsync(TOKEN_URL, "POST", reqparm);
					string responseText = Encoding.UTF8.GetString(responsebytes);
					var response = _serializer.Deserialize<LoginResponse>(responseText);
					// A reply without Data throws and is recorded by the general handler, leaving
					// the empty string.
					token = response.Data.BearerToken;
				}
			}
			catch (WebException webEx)
			{
				var errorResponse = webEx.Response as HttpWebResponse;
				if (errorResponse != null)
				{
					if (errorResponse.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream responseStream = errorResponse.GetResponseStream())
						{
							StreamReader reader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}

			return token;
		}
		#endregion

		#region Walletone License Key
		public async Task<string> GetWindowsOneStoreToken()
		{
			string token = string.Empty;
			try
			{
				// The current time as a Unix-seconds string is sent twice: in plain form as "date"
				// and, encrypted by the EncryptStringToBytes_Aes extension and base64-encoded, as
				// "accessToken".
				var date = DateTime.Now.GetUnixSecondsFromTime().ToString();
				// The key and settings used by the encryption extension decide whether the server
				// accepts the token.
				byte[] bytes = date.EncryptStringToBytes_Aes();
				var accessToken = Convert.ToBase64String(bytes);
				using (var webClient = new CustomWebClient())
				{
					webClient.Encoding = Encoding.UTF8;
					webClient.Headers.Set("Authorization", BACKENSTER_H);
					NameValueCollection reqparm = new NameValueCollection();
					reqparm.Add("accessToken", accessToken);
					reqparm.Add("date", date);
					byte[] responsebytes = await webClient.UploadValuesTaskAsync($"{GET_STORE_TOKEN_URL}?platform={PLATFORM_NAME}&uuid={AppUuid}", "POST", reqparm);
					string responseText = Encoding.UTF8.GetString(responsebytes);
					var response = _serializer.Deserialize<StringResponse>(responseText);
					token = response.Result;
				}
			}
			catch (WebException webEx)
			{
				var errorResponse = webEx.Response as HttpWebResponse;
				if (errorResponse != null)
				{
					if (errorResponse.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream responseStream = errorResponse.GetResponseStream())
						{
							StreamReader reader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}

			return token;
		}

		public async Task<string> VerifyWindowsReceipt(string b2bToken)
		{
			// Returns the raw reply body, or an empty string on failure; nothing is parsed here.
			string retval = string.Empty;
			try
			{
				var settingsService = GSP.Get<ISettingsService>();
				var uuid = AppUuid;
				var user = settingsService?.GetUserInfo();
				var loginToken = settingsService?.GetLoginToken();
				using (var webClient = new CustomWebClient())
				{
					webClient.Encoding = Encoding.UTF8;
					webClient.Headers.Set("Authorization", BACKENSTER_H_NEW);

					// A missing user gives a null userId and a missing login gives a null
					// userToken; both fields are still added to the form.
					NameValueCollection reqparm = new NameValueCollection { { "uuid", uuid }, { "userId", user?.Id.ToString() }, { "userToken", loginToken }, { "b2bToken", b2bToken } };
					byte[] responsebytes = await webClient.UploadValuesTaskAsync($"{RECEIPT_URL}?platform={PLATFORM_NAME}&uuid={uuid}", "POST", reqparm);

					retval = Encoding.UTF8.GetString(responsebytes);
				}
			}
			catch (WebException webEx)
			{
				var errorResponse = webEx.Response as HttpWebResponse;
				if (errorResponse != null)
				{
					if (errorResponse.StatusCode != HttpStatusCode.NotModified)
					{
						using (Stream responseStream = errorResponse.GetResponseStream())
						{
							StreamReader reader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
							var errorText = reader.ReadToEnd();
							var analytics = GSP.Get<IAnalyticsService>();
							analytics?.RecordWebError(webEx, errorText);
						}
					}
				}
				else
				{
					var analytics = GSP.Get<IAnalyticsService>();
					analytics?.RecordWebError(webEx, null);
				}
			}
			catch (Exception ex)
			{
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordException(ex);
			}

			return retval;
		}
		#endregion

		#region Download models implementation
		public bool DownloadItem(IDownloadItem item, bool update = false)
		{
			// Returns true as soon as the asynchronous download has started, not when it finishes;
			// completion is reported through DownloadModelCompleted.
			bool retval = false;
			var tempFolder = GSP.Get<ISettingsService>().GetTempFolder();
			var fileName = update ? item.UpdatePath : item.ServerPath;
			// An update download uses UpdatePath, a normal one ServerPath; a blank path or temp
			// folder starts nothing and returns false.
			if (item != null && !string.IsNullOrEmpty(fileName) && !string.IsNullOrWhiteSpace(tempFolder))
			{
				var remoteUri = LOAD_MODEL_FILE + fileName;
				// The local file mirrors the server-relative path under the temp folder, so nested
				// names create matching subfolders.
				item.LocalPath = Path.Combine(tempFolder, fileName);
				Directory.CreateDirectory(Path.GetDirectoryName(item.LocalPath));

				DownloadWebClient client = null;
				// A client left in the map from an earlier call for the same item is reused; a new
				// one is created and wired to both handlers otherwise.
				if (!_downloadClients.ContainsKey(item))
				{
					client = new DownloadWebClient();
					client.DownloadProgressChanged += WebClient_DownloadProgressChanged;
					client.DownloadFileCompleted += WebClient_DownloadFileCompleted;
					_downloadClients.Add(item, client);
				}
				else
					client = _downloadClients[item];

				var fileInfo = new FileInfo(item.LocalPath);
				// Resume support: the bytes of an earlier partial file become the range. With 40
				// MB already on disk, range is 40 MB and the old file is renamed to .tmp, so the
				// new download writes a fresh file that the completion handler appends to it.
				long range = fileInfo.Exists ? fileInfo.Length : 0;
				if (fileInfo.Exists)
				{
					var fileInfoPath = Path.ChangeExtension(fileInfo.FullName, ".tmp");
					if (File.Exists(fileInfoPath))
						File.Delete(fileInfoPath);
					// Any stale .tmp from before is deleted first, because MoveTo fails when the
					// destination exists.
					fileInfo.MoveTo(fileInfoPath);
				}

				// Stored on the client so the progress handler can add the already-downloaded
				// bytes to its figures.
				client.Range = range;
				var analytics = GSP.Get<IAnalyticsService>();
				analytics?.RecordDownload(item, range, true);
				// The item is passed as user state; both handlers use it to find the client and
				// report progress for the right item.
				client.DownloadFileAsync(new Uri(remoteUri), item.LocalPath, item);
				retval = true;
			}

			return retval;
		}

		private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			// Progress covers the whole file, not just this session: with range 40 MB, 10 MB
			// received and 60 MB announced, (50 MB * 100) / 100 MB gives 50.
			var downloadClient = sender as DownloadWebClient;
			long range = downloadClient != null ? downloadClient.Range : 0;
			long receivedBytes = e.BytesReceived + range;
			long totalBytes = e.TotalBytesToReceive + range;
			// When the server sends no length, WebClient reports -1, so with range 0 the figure is
			// negative; a range of exactly 1 then makes the divisor zero.
			var percentage = (int)(receivedBytes * 100 / totalBytes);
			DownloadProgressChanged?.Invoke(this, new DownloadModelProgressChangedArgs(percentage, e.UserState));
		}

		private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// isError starts as "WebClient reported an error" and is cleared below when the client
			// was stopped through CancelDownload.
			Exception ex = e?.Error;
			bool isError = ex != null;
			try
			{
				var item = e.UserState as IDownloadItem;
				if (item == null)
					return;

				DownloadWebClient client = _downloadClients.ContainsKey(item) ? _downloadClients[item] : null;
				if (client != null)
				{
					// After this the client is unwired, disposed and removed from the map, so a
					// later DownloadItem for the same item creates a new client.
					isError &= !client.IsCanceled;
					client.DownloadProgressChanged -= WebClient_DownloadProgressChanged;
					client.DownloadFileCompleted -= WebClient_DownloadFileCompleted;
					client.Dispose();
					// Removing the entry here is what lets PauseDownload and CancelDownload return
					// false once a download has ended.
					_downloadClients.Remove(item);
				}
				
				var filePath = item.LocalPath;
				var filePathTmp = Path.ChangeExtension(filePath, ".tmp");
				// Rejoins a resumed download: the newly fetched part is appended to the .tmp
				// holding the earlier bytes and the result takes the download's name again; this
				// runs after pause, cancel and error too, so a paused file keeps everything
				// received.
				if (File.Exists(filePathTmp) && File.Exists(filePath))
				{
					using (Stream destStream = new FileStream(filePathTmp, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
					{
						using (Stream sourceStream = File.OpenRead(filePath))
						{
							sourceStream.CopyTo(destStream);
						}
					}

					File.Delete(filePath);
					File.Move(filePathTmp, filePath);
				}

				// Only a download that was neither cancelled nor failed is installed.
				if (!e.Cancelled && e.Error == null)
				{
					var modelsFolder = GSP.Get<ISettingsService>().GetModelsFolder();
					// The install folder is the models folder plus ServerPath with ".zip" removed,
					// e.g. "fr/model.zip" becomes <models>\fr\model; ServerPath is used even for
					// an update so it lands over the base install.
					var local = Path.Combine(modelsFolder, item.ServerPath).Replace(".zip", "");
					if (File.Exists(filePath))
					{
						// An update is unpacked entry by entry over the existing folder,
						// overwriting files, while a first install below deletes the folder and
						// extracts the archive fresh.
						if (item.IsUpdateInstalling)
						{
							var localRoot = Path.GetFullPath(local);
							if (!localRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
								localRoot += Path.DirectorySeparatorChar;
							using (var archive = ZipFile.OpenRead(filePath))
							{
								foreach (var file in archive.Entries)
								{
									// Each entry's resolved path must begin with the install
									// folder plus a trailing separator; an entry such as
									// "..\x.dll" resolves outside, throws, and the outer catch
									// reports the failure.
									var target = Path.GetFullPath(Path.Combine(local, file.FullName));
									if (!target.StartsWith(localRoot, StringComparison.OrdinalIgnoreCase))
										throw new IOException("Zip entry would be extracted outside the destination directory: " + file.FullName);
									string directory = Path.GetDirectoryName(target);
									if (!Directory.Exists(directory))
										Directory.CreateDirectory(directory);
									// Entries with an empty Name are folders and only get their
									// directory created.
									if (!string.IsNullOrWhiteSpace(file.Name))
										file.ExtractToFile(target, true);
								}
							}
						}
						else
						{
							// Deleting first is needed because ExtractToDirectory throws when a
							// file it would write already exists.
							if (Directory.Exists(local))
								Directory.Delete(local, true);
							ZipFile.ExtractToDirectory(filePath, local);
						}
						File.Delete(filePath);
						item.LocalPath = local;
						// Dictionary archives are flattened one level: each subfolder is moved
						// beside the install folder, replacing any folder of the same name there.
						if (item.Type == ModelType.Dictionary)
						{
							var dirInfo = new DirectoryInfo(local);
							foreach (DirectoryInfo subDir in dirInfo.EnumerateDirectories())
							{
								var dirName = Path.Combine(dirInfo.Parent.FullName, subDir.Name);
								if (Directory.Exists(dirName))
									Directory.Delete(dirName, true);
								subDir.MoveTo(dirName);
							}
						}
						// OCR archives have their top-level files moved into a tessdata subfolder
						// created inside the install folder.
						if (item.Type == ModelType.OCR)
						{
							var dirInfo = new DirectoryInfo(local);
							var tessDataInfo = new DirectoryInfo(Path.Combine(local, "tessdata"));
							if (!tessDataInfo.Exists)
								tessDataInfo.Create();
							foreach (FileInfo file in dirInfo.EnumerateFiles())
								file.MoveTo(Path.Combine(tessDataInfo.FullName, file.Name));
						}
						AddInstalledItem(item);
					}
				}
				else
				{
					// After cancel, pause or failure the merged file is deleted only when isError
					// is false; so a file stopped by CancelDownload is removed, while one that
					// ended with any other error stays on disk for a later resume.
					if (File.Exists(filePath) && !isError)
						File.Delete(filePath);
				}

				// After a successful base install with a pending update, the update download
				// starts and completion is not reported yet; the flag is set after DownloadItem
				// starts it, and the update's own completion clears it and raises the event.
				if (!e.Cancelled && e.Error == null && !string.IsNullOrWhiteSpace(item.UpdatePath) && !item.IsUpdateInstalling)
				{
					DownloadItem(item, true);
					// While true, the next completion for this item unpacks over the existing
					// folder and ends the chain.
					item.IsUpdateInstalling = true;
				}
				else
				{
					item.IsUpdateInstalling = false;
					DownloadModelCompleted?.Invoke(this, new DownloadModelCompletedArgs(ex, e.Cancelled, e.UserState, isError));
				}
			}
			catch (Exception ex1)
			{
				// The caught exception is reported with the isError value computed before it, and
				// IsUpdateInstalling is left as it was.
				ex = ex1;
				DownloadModelCompleted?.Invoke(this, new DownloadModelCompletedArgs(ex, e.Cancelled, e.UserState, isError));
			}
		}

		public bool PauseDownload(IDownloadItem item)
		{
			bool retval = false;
			// Returns false when no download is in flight for the item.
			var client = item != null && _downloadClients.ContainsKey(item) ? _downloadClients[item] : null;
			if (client != null)
			{
				client.IsPaused = true;
				client.CancelAsync();
				retval = true;
			}
			return retval;
		}

		public bool CancelDownload(IDownloadItem item)
		{
			bool retval = false;
			var client = item != null && _downloadClients.ContainsKey(item) ? _downloadClients[item] : null;
			if (client != null)
			{
				// The flag is read by the completion handler, which then clears isError so the
				// partial file is deleted.
				client.IsCanceled = true;
				client.CancelAsync();
				retval = true;
			}
			return retval;
		}

		/// <summary>
		/// Downloads &lt;FlagPath&gt;.png for each language into the temp folder, keeping any
		/// subfolders the path names; the first failure ends the loop silently and leaves earlier
		/// files in place.
		/// </summary>
		private void LoadFlagImages(GetLanguagesResponse glr)
		{
			try
			{
				if (glr != null && glr.Err == null && glr.Result != null)
				{
					using (var client = new WebClient())
					{
						foreach (var lang in glr.Result)
						{
							string fileName = lang.FlagPath + ".png";
							var remoteUri = LOAD_IMAGE_FILE + fileName;
							var tempFolder = GSP.Get<ISettingsService>().GetTempFolder();
							var localFile = Path.Combine(tempFolder, fileName);
							Directory.CreateDirectory(Path.GetDirectoryName(localFile));
							client.DownloadFile(remoteUri, localFile);
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}
		#endregion Download models implementation

		/// <summary>
		/// Returns the live list rather than a copy, so callers can see entries added or removed by
		/// later downloads and deletions.
		/// </summary>
		public IEnumerable<InstalledItem> GetInstalledItems()
		{
			return _installedItems;
		}

		public void AddInstalledItem(IDownloadItem downloadItem)
		{
			try
			{
				if (downloadItem != null && downloadItem.Language != null)
				{
					// An entry is identified by language code, type and version text together; a
					// matching entry is left as is and nothing is written, while a new version
					// adds a second entry beside the old one.
					var installedItem = _installedItems.FirstOrDefault(x => x.LanguageCode == downloadItem.Language.TwoLetterCode && x.Type == downloadItem.Type && x.Version == downloadItem.Version.ToString());
					if (installedItem == null)
					{
						var item = new InstalledItem { LanguageCode = downloadItem.Language.TwoLetterCode, LocalPath = downloadItem.LocalPath, Type = downloadItem.Type, Version = downloadItem.Version.ToString() };
						_installedItems.Add(item);
						SaveInstalledItems();
					}
				}
			}
			catch (Exception)
			{
			}
		}

		public void DeleteInstalledItem(IDownloadItem downloadItem)
		{
			try
			{
				if (downloadItem != null && downloadItem.Language != null)
				{
					var installedItem = _installedItems.FirstOrDefault(x => x.LanguageCode == downloadItem.Language.TwoLetterCode && x.Type == downloadItem.Type && x.Version == downloadItem.Version.ToString());
					if (installedItem != null)
					{
						_installedItems.Remove(installedItem);
						SaveInstalledItems();
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Rewrites the whole JSON array on every change; a write failure is swallowed, leaving
		/// memory and the file out of step until the next successful save.
		/// </summary>
		private void SaveInstalledItems()
		{
			try
			{
				var text = _serializer.Serialize(_installedItems.ToArray());
				File.WriteAllText(INSTALLED_JSON_PATH, text);
			}
			catch (Exception)
			{
			}
		}
	}
}
