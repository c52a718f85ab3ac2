/*
 * Plain property bags for the server's JSON answers, many pairing an Err text with a Result or
 * data payload, plus a few values the program builds from them. TranslateResponse turns array
 * results into object[] on assignment and joins rows into one text. TranslatedImage derives whole
 * texts from line arrays unless they are set directly. ActivationData converts its Unix seconds
 * itself, while TimeResult holds milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evnelor.Translator.Common
{
    // Server answers and the values built from them. The client's JSON reader matches keys to
    // these properties without regard to case.

    public class TranslateResponse
    {
        /// <summary>
        /// The translated text, or object[] of rows from TranslateArray.
        /// </summary>
        public object Result { get => _result; set => _result = AsArray(value); }
        /// <summary>
        /// Not passed through AsArray, so an array here keeps whatever collection type the JSON
        /// reader produced.
        /// </summary>
        public object Source { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Err { get; set; }
        public string Translator { get; set; }
        public string TranslatorLink { get; set; }
        public int CacheUse { get; set; }
        /// <summary>
        /// Normalized like Result; Transliteration joins its rows with a space in the same way.
        /// </summary>
        public object TargetTransliteration { get => _targetTransliteration; set => _targetTransliteration = AsArray(value); }
        public bool IsOffline { get; set; }

        /// <summary>
        /// Null when Result is a single string or unset, so callers must check before indexing.
        /// </summary>
        public object[] TranslatedArray => Result as object[];

        /// <summary>
        /// Rows of an array result are joined with a space, as they are shown in one text.
        /// </summary>
        public string TranslatedText => Join(Result);

        public string Transliteration => Join(TargetTransliteration);

        /// <summary>
        /// Example: an object[] of "Hello" and "world" gives "Hello world". A string comes back
        /// through ToString unchanged, and null stays null.
        /// </summary>
        private static string Join(object value) => value is object[] arr ? string.Join(" ", arr) : value?.ToString();

        /// <summary>
        /// Written only through the setters, which run AsArray, so an array value here is object[]
        /// and never ArrayList.
        /// </summary>
        private object _result, _targetTransliteration;

        /// <summary>
        /// Mono's JavaScriptSerializer reads a JSON array into an ArrayList, .NET Framework's into the
        /// object[] the callers expect.
        /// </summary>
        private static object AsArray(object value) => value is System.Collections.ArrayList list ? list.ToArray() : value;
    }

    public class TranslatedImage
    {
        public string Err { get; set; }
        public string Result { get; set; }
        public string FilePath { get; set; }
        public string[] SourceData { get; set; }
        public string[] TranslatedText { get; set; }
        /// <summary>
        /// A null here means the text is computed from the line array on each read; assigning null
        /// returns to that behaviour.
        /// </summary>
        private string _sourceText, _resultText;

        /// <summary>
        /// When the server or engine gives only the lines (SourceData, TranslatedText), the texts
        /// are those lines, without the line break the OCR engine ends each with, joined with "\n".
        /// </summary>
        public string SourceText { get => _sourceText ?? Join(SourceData); set => _sourceText = value; }
        public string ResultText { get => _resultText ?? Join(TranslatedText); set => _resultText = value; }

        /// <summary>
        /// Example: { "Hi\r\n", "there" } gives "Hi\nthere". A null line adds an empty one, since
        /// string.Join treats null as empty, and a null array gives null.
        /// </summary>
        private static string Join(string[] lines) => lines == null ? null : string.Join("\n", lines.Select(l => l?.TrimEnd('\r', '\n')));
    }

    public class TranslateUrlResponse
    {
        public string Err { get; set; }
        public string Result { get; set; }
    }

    public class StringResponse
    {
        public string Err { get; set; }
        public string Result { get; set; }
    }

    public class PosElement
    {
        public string Meaning { get; set; }
        public string Syn { get; set; }
    }

    public class LexicalResult
    {
        public string Word { get; set; }
        public string Transcription { get; set; }
        public Dictionary<string, PosElement[]> PartsOfSpeech { get; set; }
    }

    public class LexicalMeaningResponse
    {
        public string Err { get; set; }
        public LexicalResult Result { get; set; }
    }

    public class SentenceItem
    {
        public string FromText { get; set; }
        public string ToText { get; set; }
    }

    public class SentencesByWordResponse
    {
        public string Err { get; set; }
        public SentenceItem[] Result { get; set; }
    }

    /// <summary>
    /// Extensions.GetUtcTimeFromUnixMilliseconds turns Time into a UTC DateTime.
    /// </summary>
    public class TimeResult
    {
        /// <summary>
        /// Unix milliseconds.
        /// </summary>
        public long Time { get; set; }
    }

    public class TimeResponse
    {
        public string Err { get; set; }
        public TimeResult Result { get; set; }
    }

    /// <summary>
    /// Fetched by IActivationService.GetBackensterConfig inside a BackensterResponse and exposed to
    /// the UI through IMainWindow.BackensterConfig.
    /// </summary>
    public class BackensterConfig
    {
        public bool EnableLocalization { get; set; }
        public bool EnableSuccessNetworkLogs { get; set; }
        public bool EnableIntroScreen { get; set; }
        public bool ShowNews { get; set; }
        public bool ShowTranslateBy { get; set; }
        public bool UpdateVersion { get; set; }
        public int CharacterCountRequestLimitFree { get; set; }
        public int CharacterCountRequestLimitPaid { get; set; }
        public int FileTranslationCharacterLimitRequest { get; set; }
        public int ShowProVersionAtStartupNumber { get; set; }
        public int TTSRequestLimit { get; set; }
        public string BusinessOfferURL { get; set; }
        public string FacebookURL { get; set; }
        public string FaqURL { get; set; }
        public string InstagramURL { get; set; }
        public string InstallThankPageFirstOpen { get; set; }
        public string LinkedInURL { get; set; }
        public string MoreAppsURL { get; set; }
        public string OpenSourceURL { get; set; }
        public string OurSiteStoreLink { get; set; }
        public string PrivacyURL { get; set; }
        public string SiteURL { get; set; }
        public string SparkleUpdateURL { get; set; }
        public string SupportEmail { get; set; }
        public string TelegramURL { get; set; }
        public string TermsAndConditionsURL { get; set; }
        public string TwitterURL { get; set; }
        public string UpdateURL { get; set; }
        /// <summary>
        /// A DateTime rather than Unix seconds like the other times in this file, so its value
        /// depends on how the JSON reader parses dates.
        /// </summary>
        public DateTime UpdatedTime { get; set; }
    }

    public class BackensterResponse
    {
        public string Err { get; set; }
        public BackensterConfig Config { get; set; }
    }

    public class VersionUpdateData
    {
        public string Version { get; set; }
        public string Description { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Example: "2.4.1" parses to 2.4.1. Null, "abc" or a lone "5" give null, since
        /// Version.TryParse needs at least a major and a minor part.
        /// </summary>
        public Version VersionParsed => System.Version.TryParse(Version, out var v) ? v : null;
    }

    public class VersionResponse
    {
        public string Err { get; set; }
        public VersionUpdateData VersionUpdateData { get; set; }
    }

    public class NewsItem
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
    }

    public class NewsResponse
    {
        public string Err { get; set; }
        /// <summary>
        /// NewsData, not Result, holds the payload here; VersionResponse likewise names its payload
        /// VersionUpdateData.
        /// </summary>
        public NewsItem[] NewsData { get; set; }
    }

    public class CrossPromotionItem
    {
        public string PlayMarketUrl { get; set; }
    }

    public class CrossPromotionsResponse
    {
        public string Err { get; set; }
        public CrossPromotionItem[] Result { get; set; }
    }

    public class FavouriteItem
    {
        public long Id { get; set; }
        public string TextFrom { get; set; }
        public string TextTo { get; set; }
        public string LanguageFrom { get; set; }
        public string LanguageTo { get; set; }
    }

    public class FavouritesData
    {
        public long Id { get; set; }
        /// <summary>
        /// The property is spelled Favorites, not Favourites as in the class names, and the
        /// case-insensitive match still needs that spelling in the JSON.
        /// </summary>
        public FavouriteItem[] Favorites { get; set; }
    }

    public class FavouritesResponse
    {
        public FavouritesData Data { get; set; }
    }

    public class UserInfo
    {
        public long Id { get; set; }
        public string Uid { get; set; }
        public string Email { get; set; }

        /// <summary>
        /// End of the licence in Unix seconds.
        /// </summary>
        public long? WindowsDesktop { get; set; }
    }

    public class LoginData
    {
        public string BearerToken { get; set; }
        public UserInfo User { get; set; }
    }

    public class LoginResponse
    {
        /// <summary>
        /// Login, registration and password recovery all return this shape, per IActivationService.
        /// </summary>
        public int StatusCode { get; set; }
        public LoginData Data { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorCode { get; set; }
    }

    public class UserResponse
    {
        public UserInfo Data { get; set; }
    }

    public enum ActivationStatus
    {
        None,
        Valid,
        AlreadyUsed,
        Expired,
        Invalid
    }

    public class ActivationData
    {
        public string DiskInfo { get; set; }

        /// <summary>
        /// The server's expiry value, in Unix seconds.
        /// </summary>
        public long ExpiredDate { get; set; }

        /// <summary>
        /// Example: an ExpiredDate of 86400 reads as one day after the Unix epoch, in UTC.
        /// </summary>
        public DateTime ExpiredDateTime
        {
            get => DateTimeOffset.FromUnixTimeSeconds(ExpiredDate).UtcDateTime;
            // The value must already be UTC. SpecifyKind only relabels it, so a local time would
            // be stored shifted by the zone offset.
            set => ExpiredDate = new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc)).ToUnixTimeSeconds();
        }

        /// <summary>
        /// None is the enum's zero, so it stays in place when the answer carries no status.
        /// </summary>
        public ActivationStatus ActivationStatus { get; set; }
    }

    public class ActivationResponse
    {
        public ActivationData Data { get; set; }
    }

    public class ActivationInfo
    {
        public DateTime ExpirationDate { get; set; }
        /// <summary>
        /// Nullable, so a third state besides activated and not activated can be held.
        /// </summary>
        public bool? IsActivated { get; set; }
    }

    /// <summary>
    /// IStorageService stores and returns these records through AddUnknownWords and
    /// GetUnknownWords.
    /// </summary>
    public class UnknownWords
    {
        public string From { get; set; }
        public string To { get; set; }

        /// <summary>
        /// Space-separated.
        /// </summary>
        public string Words { get; set; }
    }
}
