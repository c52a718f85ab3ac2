/*
 * Declares the contracts of the program's services. The online service bundles text, dictionary
 * and image translation with server-only features, while the offline one shares only the text and
 * image parts and adds a model check. Downloads report through the delegates and argument classes
 * defined with the download types, and long document work returns Result<T>.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Evnelor.Translator.Common
{
    // The services the program finds through GSP.

    public interface ITranslationService
    {
        /// <summary>
        /// Shared by the online and offline services; the online one adds GetLocalizedLanguages.
        /// </summary>
        List<Language> GetLanguages();

        TranslateResponse Translate(string text, string sourceLanguageCode, string targetLanguageCode);

        /// <summary>
        /// The rows come back together in one response, whose Result then holds object[] and whose
        /// TranslatedText joins them with spaces.
        /// </summary>
        TranslateResponse TranslateArray(string[] textArray, string sourceLanguageCode, string targetLanguageCode, int translateLimit, CancellationToken cancellationToken, int rowCount = 20, int delayMsec = 50);
    }

    public interface IDictionaryService
    {
        LexicalMeaningResponse GetLexicalMeaning(string word, string fromCode, string toCode);

        SentencesByWordResponse GetSentencesByWord(string word, string fromCode, string toCode);

        IEnumerable GetWordDictionary(string word, string langCode);
    }

    public interface IImageTranslationService
    {
        TranslatedImage TranslateImage(string filePath, string fromCode, string toCode);
    }

    public interface IImageOfflineTranslationService : IImageTranslationService
    {
        /// <summary>
        /// Lets a caller check a recognition language before calling the inherited TranslateImage.
        /// </summary>
        bool CheckRecognitonModelExists(string langCode);
    }

    public interface IOnlineTranslationService : ITranslationService, IDictionaryService, IImageTranslationService
    {
        bool CheckServerAvailable();

        List<Language> GetLocalizedLanguages();

        /// <summary>
        /// Result&lt;T&gt; gives the caller IsSuccessful, IsCanceled and ErrorMessage to tell a
        /// finished, stopped or failed document apart.
        /// </summary>
        Task<Result<string>> TranslateDocument(string filePath, string sourceCode, string targetCode, int translateLimit, Action<string, int?> progressCallback, CancellationToken cancellationToken);

        Task<Result<byte[]>> ConvertDocument(string filePath, string targetFormat, CancellationToken cancellationToken);

        Task<TranslateUrlResponse> TranslateWebPage(string url, string from, string to, int limit);

        /// <summary>
        /// Speech goes both ways as raw bytes: recognized text from audio data, and audio for a
        /// text at a given speed.
        /// </summary>
        string GetTextFromSpeech(byte[] data, string languageCode);

        byte[] GetSpeechFromText(string text, string languageCode, int voiceSpeed);

        Task<long> AddFavourite(long time, string textFrom, string textTo, string languageFrom, string languageTo);

        Task<bool> DeleteFavourite(long id);

        /// <summary>
        /// The entries arrive in Data.Favorites of the response.
        /// </summary>
        Task<FavouritesResponse> GetFavourites(int limit, long time);

        /// <summary>
        /// Sends the user's better translation (target) of source for the engine's translatedText;
        /// true when the backend took it.
        /// </summary>
        bool SuggestTranslation(string from, string to, string source, string translatedText, string target, string translatorName);
    }

    public interface IOfflineTranslationService : ITranslationService, IImageTranslationService
    {
        /// <summary>
        /// Takes both codes, since models exist per direction, as LanguagePair shows, rather than
        /// per language.
        /// </summary>
        bool CheckModelsExists(string sourceLanguageCode, string targetLanguageCode);
    }

    public interface ILanguagePairsService
    {
        /// <summary>
        /// The entries are LanguagePair objects, whose IsValid and CheckFilesExisted tell usable
        /// pairs from incomplete ones.
        /// </summary>
        List<LanguagePair> LanguagePairs { get; }

        void SaveLanguagePair(LanguagePair pair);
    }

    /// <summary>
    /// Callers learn how a download ended from DownloadModelCompleted, where IsPaused tells a pause
    /// apart from the inherited Cancelled and Error. They follow percentages through
    /// DownloadProgressChanged.
    /// </summary>
    public interface IModelDownloader
    {
        event DownloadModelCompletedEventHandler DownloadModelCompleted;

        event DownloadModelProgressChangedEventHandler DownloadProgressChanged;

        bool DownloadItem(IDownloadItem item, bool update = false);

        bool PauseDownload(IDownloadItem item);

        bool CancelDownload(IDownloadItem item);

        void DeleteInstalledItem(IDownloadItem item);
    }

    public interface IActivationService
    {
        DateTime GetActualUtcTime();

        Task<UserResponse> GetUserInfo();

        Task<ActivationResponse> ActivateSerialKey(string serialKey);

        BackensterResponse GetBackensterConfig();

        NewsResponse GetNews();

        VersionResponse GetVersionUpdate();

        Task<LoginResponse> Login(string email, string password);

        Task<bool> Logout();

        Task<LoginResponse> RecoverPassword(string email);

        Task<LoginResponse> RegisterUser(string username, string email, string password);
    }

    public interface ISettingsService
    {
        string GetCylaniaUserFolder();

        string GetDownloadsFolder();

        void SetDownloadsFolder(string path);

        string GetTempFolder();

        string GetModelsFolder();

        /// <summary>
        /// The paid, expiry and activation getters are async, while the setters beside them are
        /// synchronous.
        /// </summary>
        Task<bool> GetIsPaidVersion();

        /// <summary>
        /// bool? leaves room for an undetermined answer besides expired and not expired, matching
        /// ActivationInfo.IsActivated.
        /// </summary>
        Task<bool?> GetIsExpired();

        Task<ActivationInfo> GetActivationInfo();

        Task<DateTime?> GetExpirationDate();

        void SetIsPaidVersion(bool isPaid);

        void SaveActivationData(ActivationData data);

        void SetStoreExpirationDate(DateTime date);

        string GetAppUuid();

        /// <summary>
        /// Takes a token and a UserInfo, the two parts of LoginData; GetLoginToken and GetUserInfo
        /// are the matching reads.
        /// </summary>
        void SaveLoginToken(string token, UserInfo info);

        string GetLoginToken();

        UserInfo GetUserInfo();
    }

    public interface IBaseAnalyticsService
    {
        void RecordPageView(string pageName);

        void RecordPing();

        /// <summary>
        /// The RecordEvent overloads differ only in how extra details are passed: none or an
        /// action, a name and value, a dictionary, or an arbitrary object.
        /// </summary>
        void RecordEvent(string category, string action = null);

        void RecordEvent(string category, string action, string name, string value = null);

        void RecordEvent(string category, string action, Dictionary<string, object> paramsDict);

        void RecordEvent(string category, string action, object paramsDynamic);

        void RecordLimit(string name, string sourceCode, string targetCode, string value = "1");

        void RecordException(Exception exception);

        void RecordWebError(Exception exception, string description);

        void RecordLogicError(string description);

        void RecordTranslate(string type, string sourceCode, string targetCode, int length);

        void RecordDownload(IDownloadItem downloadItem, long range, bool start);

        Task UpdateIdentity();
    }

    /// <summary>
    /// Adds request and response logging on top of the base analytics. The request, response and
    /// websocket calls each take a reqId, pairing the record of a request with that of its answer.
    /// </summary>
    public interface IAnalyticsService : IBaseAnalyticsService
    {
        void RecordRequest(string address, string reqId, NameValueCollection data);

        /// <summary>
        /// The HttpContent overload is the only one here that returns a Task.
        /// </summary>
        Task RecordRequest(string address, string reqId, HttpContent data);

        void RecordRequest(string url, string reqId, string body);

        void RecordResponse(string url, string reqId, string body);

        void RecordErrorResponse(string url, string reqId, int status, string error);

        void RecordWebsocketRequest(string body, string reqId);

        void RecordWebsocketResponse(string body, string reqId);

        void RecordErrorWebsocketResponse(string error, string reqId);

        void RecordLogDebug(string message);

        void RecordLogInfo(string message);

        void RecordLogWarn(string message);

        void RecordLogError(string message);

        void RecordLogFatal(string message);
    }

    public interface IMainWindow
    {
        BackensterConfig BackensterConfig { get; }

        event Action<Language, Language> LanguagePairChanged;
    }

    public interface IStorageService
    {
        List<HistoryItem> LoadHistory();

        void AddHistoryItem(HistoryItem item);

        void UpdateHistoryItem(HistoryItem item);

        void RemoveHistoryItem(HistoryItem item);

        List<Language> GetRecentLanguages(IEnumerable<Language> allLanguages);

        void UpdateRecentLanguages(IEnumerable<Language> languages);

        IEnumerable<UnknownWords> GetUnknownWords();

        void AddUnknownWords(List<UnknownWords> unknownWords);

        void ClearUnknownWords();
    }

    public interface ICountingService
    {
        /// <summary>
        /// CountingService keeps every counter as a long in counters.json and casts this one to int
        /// on read.
        /// </summary>
        int ApplicationRuns { get; }

        void IncrementApplicationRuns();

        void IncrementPurchasesWindow();

        void IncrementTranslation(int characters);

        void IncrementTranslation(string text);
    }

    public interface ITaggerService
    {
        /// <summary>
        /// These are the codes Tag accepts; checking against them first avoids Tag's
        /// ArgumentException.
        /// </summary>
        string[] GetAvailableLangs();

        /// <summary>
        /// The words of the text in order, each with its start in the text and its part of speech
        /// (NOUN, VERB, ADJ, ...). Throws ArgumentException for a language GetAvailableLangs lacks.
        /// </summary>
        List<(int Start, string Word, string PartOfSpeech)> Tag(string text, string twoLetterCode);
    }
}
