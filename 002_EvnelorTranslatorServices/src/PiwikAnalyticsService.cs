/*
 * Sends usage analytics to a Piwik server through one shared PiwikTracker that is built lazily on
 * first use. The tracker is built once, seeded with a visit count and first-visit time kept in a
 * JSON file in the user folder, and tagged with visit-scoped custom variables taken from
 * AnalyticsInfo.Instance; each build bumps the count and saves it. Page views, events and
 * downloads are sent on background threads or thread-pool tasks, and failures are only written to
 * debug output. The other event overloads feed the four-string RecordEvent, which refreshes the
 * custom variables first. Rows stored in PiwikContext are replayed by SendOfflineEvents, once at
 * construction and again after a send if _offlineEventsExists is set.
 */
using Piwik.Tracker;
using System;
using System.Collections.Generic;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services.Misc;
using Evnelor.Translator.Services.Piwik;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Threading;

namespace Evnelor.Translator.Services
{
    public class PiwikAnalyticsService : IBaseAnalyticsService
    {
        private const string SiteDomain = "https://app.example";

        /// <summary>
        /// Read once when the type is first used: the analyticsUrl app setting, or the fallback
        /// host when it is absent, with "/piwik.php" appended.
        /// </summary>
        private static readonly string PiwikBaseUrl = (System.Configuration.ConfigurationManager.AppSettings["analyticsUrl"] ?? "https://analytics.example") + "/piwik.php";
        private const int SiteId          = 14;

        /// <summary>
        /// File name only; SavePiwikData and ReadPiwikData combine it with the user folder from
        /// ISettingsService.
        /// </summary>
        private const string PiwikDataFile = "piwikData.json";

        private readonly string _osVersion = string.Empty;
        private readonly Version       _version;
        /// <summary>
        /// Null until GetTracker first runs; RefreshExtraProperties does nothing while it is null.
        /// </summary>
        private          PiwikTracker  _tracker;
        /// <summary>
        /// Holds stored events and page views that SendOfflineEvents replays and deletes.
        /// </summary>
        private readonly PiwikContext  _dbContext;
        private          bool          _offlineEventsExists;

        public PiwikAnalyticsService()
        {
            // The context must be assigned before SendOfflineEvents starts, because the replay
            // thread reads _dbContext.
            _dbContext          = PiwikContext.GetNewDbContext();
            _osVersion          = GetOSVersion();
            _version            = GetAppVersion();

            // Starts the replay on a background thread, so construction does not wait for it; the
            // same call also builds the tracker, which reads and rewrites the visit file.
            SendOfflineEvents();
        }

        public void RecordPageView(string pageName)
        {
            // A dedicated background thread copies the caller's culture and UI culture, so
            // anything culture-dependent on the tracker matches the caller, and the thread does
            // not keep the process alive.
            var thread = new System.Threading.Thread(r =>
            {
                try
                {
                    PiwikTracker tracker = GetTracker();
                    string url = $"https://app.example/{pageName}";
                    tracker?.SetUrl(url);
                    var a = tracker.DoTrackPageView(pageName);
                    if (_offlineEventsExists)
                        SendOfflineEvents();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex);
                }
            })
            {
                IsBackground = true,
                Name = "piwikTracker Thread",
                CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture
            };
            thread.Start();
        }

        public void RecordEvent(string category, string action, object paramsDynamic)
        {
            RefreshExtraProperties();
            // Turns an object's properties into "key: value" text, e.g. new { from = "en", len = 5
            // } gives "from: en, len: 5"; a null object or one with no properties gives an empty
            // list and so an empty name.
            var propvalues = ToDictionary(paramsDynamic) ?? new Dictionary<string, object>();
            var paramsList = new List<string>(propvalues.Count);
            foreach (var prop in propvalues)
            {
                paramsList.Add($"{prop.Key}: {prop.Value}");
            }
            // Passing null as the fourth argument selects the string overload, which does the
            // actual sending.
            RecordEvent(category, action, string.Join(", ", paramsList), null);
        }

        public void RecordEvent(string category, string action, Dictionary<string, object> dictParams)
        {
            RefreshExtraProperties();
            var paramsList = new List<string>(dictParams.Count);
            foreach (KeyValuePair<string, object> prop in dictParams)
            {
                paramsList.Add($"{prop.Key}: {prop.Value}");
            }
            RecordEvent(category, action, string.Join(", ", paramsList), null);
        }

        public void RecordEvent(string category, string action = null)
        {
            RefreshExtraProperties();
            // Both name and value are null, so only category and action are sent.
            RecordEvent(category, action, null, null);
        }

        public void RecordEvent(string category, string action, string name, string value = null)
        {
            // The custom variables are refreshed on the calling thread, before the send is queued.
            RefreshExtraProperties();
            // The send runs on a thread-pool task; the caller gets no result and any failure ends
            // in Debug.WriteLine.
            Task.Run((Action)(() =>
            {
                try
                {
                    var tracker = GetTracker();
                    tracker?.DoTrackEvent(category, action, name, value);
                    if (_offlineEventsExists)
                        SendOfflineEvents();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex);
                }
            }));
        }

        public void RecordLimit(string name, string sourceCode, string targetCode, string value = "1")
        {
            // Example: RecordLimit("chars", "en", "fr") sends category "limit", action "en-fr",
            // name "chars" and value "1".
            RecordEvent("limit", $"{sourceCode}-{targetCode}", name, value);
        }

        public void RecordException(Exception exception)
        {
            try
            {
                if (exception != null)
                {
                    var trace = new System.Diagnostics.StackTrace(exception, true);
                    // Takes the last frame of the exception's trace, the outermost call the trace
                    // recorded; with no frames, file, line and method all become null and print as
                    // empty text.
                    var firstFrame = trace.FrameCount > 0 ? trace.GetFrame(trace.FrameCount - 1) : null;
                    var sourcefile = firstFrame?.GetFileName();
                    var line = firstFrame?.GetFileLineNumber();
                    var method = firstFrame?.GetMethod()?.Name;

                    // Example name: "Worker.cs, 42, Run, InvalidOperationException, Queue empty";
                    // only the file's name is kept, not its directory.
                    RecordEvent("error",
                        "exception",
                        $"{Path.GetFileName(sourcefile)}, {line}, {method}, {exception.GetType().Name}, {exception.Message}");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
        }

        public void RecordWebError(Exception exception, string description)
        {
            try
            {
                if (exception != null)
                {
                    // Web errors are recorded only when an IOnlineTranslationService resolves and
                    // reports its server reachable; otherwise the error is dropped without a
                    // trace.
                    var fileConfigProvider = GSP.Get<IOnlineTranslationService>();
                    var available = fileConfigProvider != null && fileConfigProvider.CheckServerAvailable();

                    if (!available)
                    {
                        return;
                    }

                    var trace = new System.Diagnostics.StackTrace(exception, true);
                    var firstFrame = trace.FrameCount > 0 ? trace.GetFrame(trace.FrameCount - 1) : null;
                    var sourcefile = firstFrame?.GetFileName();
                    var line = firstFrame?.GetFileLineNumber();
                    var method = firstFrame?.GetMethod()?.Name;

                    RecordEvent("error",
                        "web server",
                        $"{Path.GetFileName(sourcefile)}, {line}, {method}, {description}, {exception.Message}");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
        }

        public void RecordLogicError(string description)
        {
            try
            {
                RecordEvent("error",
                    "logic error",
                    description);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
        }

        public void RecordTranslate(string type, string sourceCode, string targetCode, int length)
        {
            // Example: ("text", "en", "de", 120) sends category "translate", action "en-de", name
            // "text", value "120".
            RecordEvent("translate", $"{sourceCode}-{targetCode}", type, length.ToString());
        }

        public void RecordDownload(IDownloadItem downloadItem, long range, bool start)
        {
            // Runs on its own background thread with the caller's cultures, like RecordPageView.
            var thread = new System.Threading.Thread(r =>
            {
                try
                {
                    if (downloadItem != null)
                    {
                        var tracker = GetTracker();

                        // The download's server path becomes the tracked URL, so downloads group
                        // by file on the analytics side.
                        string url = $"https://app.example/{downloadItem.ServerPath}";
                        tracker?.SetUrl(url);

                        // Sends the language code as the action, the type's description as the
                        // name and the compressed size in bytes as the value; null code or
                        // description become empty text.
                        var a = tracker?.DoTrackEvent(
                            "download", 
                            downloadItem.Language.Code     ?? "",
                            downloadItem.Type.ToDescription()  ?? "",
                            downloadItem.CompressedSize.ToString());
                        DisplayDebugInfo(a);
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex);
                }
            })
            {
                IsBackground = true,
                Name = "piwikTracker Thread",
                CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture
            };
            thread.Start();
        }

        public Task UpdateIdentity()
        {
            // Nothing to do here; returns a finished task so awaiting callers continue at once.
            return Task.CompletedTask;
        }

        public void RecordPing()
        {
            try
            {
                // Unlike the other Record methods this runs on the calling thread, so a first call
                // may also build the tracker and touch the visit file.
                var tracker = GetTracker();
                var a = tracker?.DoPing();
                DisplayDebugInfo(a);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
        }

        /// <summary>
        /// Обновление/добавление пропертей к User
        /// </summary>
        public void RefreshExtraProperties()
        {
            // Before GetTracker has run there is nothing to update; the values set at build time
            // come from the same source.
            if (_tracker == null)
                return;

            // Re-reads the current settings so values changed since the tracker was built are sent
            // with the next request.
            var appInfo = AnalyticsInfo.Instance;
            // Slots 1 to 35 are all visit scope and match the slots set in GetTracker; slot 23 is
            // not used here.
            _tracker.SetCustomVariable(1, "voice_speed",            appInfo.voice_speed.ToString(),                  Scopes.Visit);
            _tracker.SetCustomVariable(2, "automatic_speak",        OnOff(appInfo.automatic_speak),       Scopes.Visit);
            _tracker.SetCustomVariable(3, "menu_bar",               OnOff(appInfo.menu_bar),              Scopes.Visit);
            _tracker.SetCustomVariable(4, "auto_start",             OnOff(appInfo.auto_start),            Scopes.Visit);
            _tracker.SetCustomVariable(5, "transliteration",        OnOff(appInfo.transliteration),       Scopes.Visit);
            _tracker.SetCustomVariable(6, "use_enter",              OnOff(appInfo.use_enter),             Scopes.Visit);
            _tracker.SetCustomVariable(7, "translated_paragraphs",  OnOff(appInfo.translated_paragraphs), Scopes.Visit);
            _tracker.SetCustomVariable(8, "interface_alighment",    appInfo.interface_alighment,                     Scopes.Visit);
            _tracker.SetCustomVariable(9, "font_size",              appInfo.font_size.ToString("F"),                     Scopes.Visit);

            _tracker.SetCustomVariable(10, "panel_language_from", OnOff(appInfo.panel_language_from), Scopes.Visit);
            _tracker.SetCustomVariable(11, "panel_language_to",   OnOff(appInfo.panel_language_to),   Scopes.Visit);
            _tracker.SetCustomVariable(12, "panel_left",          OnOff(appInfo.panel_left),          Scopes.Visit);

            _tracker.SetCustomVariable(13, "language_to",         appInfo.language_to,              Scopes.Visit);
            _tracker.SetCustomVariable(14, "language_from",       appInfo.language_from,            Scopes.Visit);

            _tracker.SetCustomVariable(15, "system_language",     appInfo.system_language,                     Scopes.Visit);
            _tracker.SetCustomVariable(16, "app_language",        appInfo.app_language,                        Scopes.Visit);
            _tracker.SetCustomVariable(17, "app_version",         appInfo.app_version,                        Scopes.Visit);
            _tracker.SetCustomVariable(18, "os_version",          appInfo.os_version,                         Scopes.Visit);
                                                                                                   
            _tracker.SetCustomVariable(19, "platform",            appInfo.platform,                   Scopes.Visit);
                                                                                                        
            // Empty optional values skip their slot, so whatever that slot held before on the
            // tracker stays in place.
            if (!string.IsNullOrEmpty(appInfo.country))                                                 
                _tracker.SetCustomVariable(20, "country",           appInfo.country,       Scopes.Visit);
            if (!string.IsNullOrEmpty(appInfo.city))                                                
                _tracker.SetCustomVariable(21, "city",              appInfo.city,          Scopes.Visit);
            if (!string.IsNullOrEmpty(appInfo.region))                                              
                _tracker.SetCustomVariable(22, "region",            appInfo.region,        Scopes.Visit);

            if (!string.IsNullOrEmpty(appInfo.device_id))                               
                _tracker.SetCustomVariable(24, "device_id",         appInfo.device_id,     Scopes.Visit);

            _tracker.SetCustomVariable(25,     "payment_state",     appInfo.payment_state, Scopes.Visit);
            _tracker.SetCustomVariable(26,     "sku",               appInfo.sku,           Scopes.Visit);

            if (!string.IsNullOrEmpty(appInfo.utm_source))
                _tracker.SetCustomVariable(27, "utm_source",        appInfo.utm_source,    Scopes.Visit);
            _tracker.SetCustomVariable(28,     "is_authorized",     appInfo.is_authorized.ToString(),    Scopes.Visit);
            if (!string.IsNullOrEmpty(appInfo.utm_term))
                _tracker.SetCustomVariable(29, "utm_term",          appInfo.utm_term,      Scopes.Visit);
            if (!string.IsNullOrEmpty(appInfo.utm_content))
                _tracker.SetCustomVariable(30, "utm_content",       appInfo.utm_content,   Scopes.Visit);
            if (!string.IsNullOrEmpty(appInfo.utm_medium))
                _tracker.SetCustomVariable(31, "utm_medium",        appInfo.utm_medium,    Scopes.Visit);
            if (!string.IsNullOrEmpty(appInfo.email))
                _tracker.SetCustomVariable(32, "email",             appInfo.email,         Scopes.Visit);
            _tracker.SetCustomVariable(33, "cylania_id",          appInfo.cylania_id.ToString(), Scopes.Visit);
            if (appInfo.licence_end_date.HasValue)
                _tracker.SetCustomVariable(34, "licence_end_date", appInfo.licence_end_date.Value.ToString("dd-MM-yyyy HH:mm:ss"), Scopes.Visit);
            _tracker.SetCustomVariable(35, "app_store", appInfo.app_store, Scopes.Visit);
        }

        /**
         * Внутренние методы
         */
        private static string OnOff(bool value)
        {
            // Booleans are sent as "on" or "off" text, since custom variable values are strings.
            return value ? "on" : "off";
        }

        // Synchronized, so threads that ask at the same time share one build and one visit.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private PiwikTracker GetTracker()
        {
            if (_tracker == null)
            {
                var appInfo = AnalyticsInfo.Instance;

                // Null when the file is missing or unreadable, which starts a fresh count below.
                var data = ReadPiwikData();

                if (data == null)
                {
                    // First run: count 0 and the first-visit time as whole seconds since the Unix
                    // epoch in UTC.
                    data = new PiwikData
                    {
                        VisitCount     = 0,
                        FirstVisitStamp = (long)(DateTime.UtcNow - DateTimeUtils.UnixEpoch).TotalSeconds
                    };
                }

                // The saved count and first-visit time are carried into the tracker, so the server
                // sees a returning visitor rather than a new one.
                _tracker = new PiwikTracker(SiteId, PiwikBaseUrl)
                {
                    VisitCount = data.VisitCount,
                    CreateTs = data.FirstVisitStamp,
                };

                // The OS description from GetOSVersion is sent as the user agent.
                _tracker.SetUserAgent(_osVersion);
                _tracker.SetUserId(appInfo.analytics_uid);

                var o = Thread.CurrentThread.CurrentCulture;
                // The calling thread's two-letter language, e.g. "de" for de-DE, is reported as
                // the browser language.
                var browserName = o.TwoLetterISOLanguageName ?? "";
                _tracker.SetBrowserLanguage(browserName);


                _tracker.SetCustomVariable(1, "voice_speed",            appInfo.voice_speed.ToString(),                  Scopes.Visit);
                _tracker.SetCustomVariable(2, "automatic_speak",        OnOff(appInfo.automatic_speak),       Scopes.Visit);
                _tracker.SetCustomVariable(3, "menu_bar",               OnOff(appInfo.menu_bar),              Scopes.Visit);
                _tracker.SetCustomVariable(4, "auto_start",             OnOff(appInfo.auto_start),            Scopes.Visit);
                _tracker.SetCustomVariable(5, "transliteration",        OnOff(appInfo.transliteration),       Scopes.Visit);
                _tracker.SetCustomVariable(6, "use_enter",              OnOff(appInfo.use_enter),             Scopes.Visit);
                _tracker.SetCustomVariable(7, "translated_paragraphs",  OnOff(appInfo.translated_paragraphs), Scopes.Visit);
                _tracker.SetCustomVariable(8, "interface_alighment",    appInfo.interface_alighment,                     Scopes.Visit);
                _tracker.SetCustomVariable(9, "font_size",              appInfo.font_size.ToString("F"),                 Scopes.Visit);

                _tracker.SetCustomVariable(10, "panel_language_from", OnOff(appInfo.panel_language_from), Scopes.Visit);
                _tracker.SetCustomVariable(11, "panel_language_to",   OnOff(appInfo.panel_language_to),   Scopes.Visit);
                _tracker.SetCustomVariable(12, "panel_left",          OnOff(appInfo.panel_left),          Scopes.Visit);

                _tracker.SetCustomVariable(13, "language_to",         appInfo.language_to,            Scopes.Visit);
                _tracker.SetCustomVariable(14, "language_from",       appInfo.language_from,          Scopes.Visit);

                _tracker.SetCustomVariable(15, "system_language",     appInfo.system_language,                     Scopes.Visit);
                _tracker.SetCustomVariable(16, "app_language",        appInfo.app_language,                        Scopes.Visit);
                _tracker.SetCustomVariable(17, "app_version",         appInfo.app_version,                 Scopes.Visit);
                _tracker.SetCustomVariable(18, "os_version",          appInfo.os_version,                         Scopes.Visit);

                _tracker.SetCustomVariable(19, "platform",            appInfo.platform,                   Scopes.Visit);

                if (!string.IsNullOrEmpty(appInfo.country))
                    _tracker.SetCustomVariable(20, "country",           appInfo.country,      Scopes.Visit);
                if (!string.IsNullOrEmpty(appInfo.city))
                    _tracker.SetCustomVariable(21, "city",              appInfo.city,         Scopes.Visit);
                if (!string.IsNullOrEmpty(appInfo.region))
                    _tracker.SetCustomVariable(22, "region",            appInfo.region,       Scopes.Visit);

                if (!string.IsNullOrEmpty(appInfo.device_id))
                    _tracker.SetCustomVariable(24, "device_id",         appInfo.device_id,    Scopes.Visit);

                _tracker.SetCustomVariable(25,     "payment_state",     appInfo.payment_state, Scopes.Visit);
                _tracker.SetCustomVariable(26,     "sku",               appInfo.sku,           Scopes.Visit);

                if (!string.IsNullOrEmpty(appInfo.utm_source))
                    _tracker.SetCustomVariable(27, "utm_source",        appInfo.utm_source,   Scopes.Visit);
                _tracker.SetCustomVariable(28,     "is_authorized",     appInfo.is_authorized.ToString(),    Scopes.Visit);
                if (!string.IsNullOrEmpty(appInfo.utm_term))
                    _tracker.SetCustomVariable(29, "utm_term",          appInfo.utm_term,     Scopes.Visit);
                if (!string.IsNullOrEmpty(appInfo.utm_content))
                    _tracker.SetCustomVariable(30, "utm_content",       appInfo.utm_content,  Scopes.Visit);
                if (!string.IsNullOrEmpty(appInfo.utm_medium))
                    _tracker.SetCustomVariable(31, "utm_medium",        appInfo.utm_medium,   Scopes.Visit);
                if (!string.IsNullOrEmpty(appInfo.email))
                    _tracker.SetCustomVariable(32, "email",             appInfo.email,        Scopes.Visit);
                _tracker.SetCustomVariable(33, "cylania_id",          appInfo.cylania_id.ToString(), Scopes.Visit);
                if (appInfo.licence_end_date.HasValue)
                    _tracker.SetCustomVariable(34, "licence_end_date",  appInfo.licence_end_date.Value.ToString("dd-MM-yyyy HH:mm:ss"), Scopes.Visit);
                _tracker.SetCustomVariable(35, "app_store",             appInfo.app_store, Scopes.Visit);

                // Every newly built tracker starts a new visit, so each run of the app counts as
                // one visit.
                _tracker.SetForceNewVisit();

                // Example: a file holding VisitCount 3 gives the tracker 3 and is rewritten with
                // 4; the first-visit stamp is saved unchanged.
                data.VisitCount += 1;
                SavePiwikData(data);
            }

            // The user id is applied on every call, not only at build time, so a non-blank id that
            // appears later replaces the one set when the tracker was built.
            var userId = AnalyticsInfo.Instance.analytics_uid;
            if (!string.IsNullOrWhiteSpace(userId))
            {
                _tracker.SetUserId(userId);
            }

            return _tracker;
        }


        /// <summary>
        /// Replays stored rows on a background thread. A row with a page name becomes a page view,
        /// any other row an event. Each removal is saved once its row is sent, so if a send throws
        /// part way, only the rows not yet sent are replayed on the next attempt.
        /// </summary>
        private void SendOfflineEvents()
        {
            var thread = new Thread(r =>
            {
                try
                {
                    var tracker = GetTracker();
                    // With no context there is nothing to replay, but the flag below is still
                    // cleared.
                    if (tracker != null && _dbContext != null)
                    {
                        // Materialises the rows first, so removing them inside the loop does not
                        // disturb the enumeration.
                        var events = _dbContext.Events.ToList();
                        foreach(var evnt in events)
                        {
                            // The URL is set from the stored page name the same way RecordPageView
                            // does.
                            if (!string.IsNullOrWhiteSpace(evnt.PageName))
                            {
                                string url = $"https://app.example/{evnt.PageName}";
                                tracker?.SetUrl(url);
                                tracker.DoTrackPageView(evnt.PageName);
                            }
                            else
                            {
                                tracker.DoTrackEvent(evnt.Category, evnt.Action, evnt.Name, evnt.Value);
                            }
                            _dbContext.Events.Remove(evnt);
                            _dbContext.SaveChanges();
                        }
                    }

                    // Reached only if every row was sent; if a send throws, the flag keeps its
                    // value and the catch only logs.
                    _offlineEventsExists = false;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex);
                }
            })
            {
                IsBackground = true,
                Name = "piwikTracker Thread",
                CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture
            };
            thread.Start();
        }


        public static Version GetAppVersion()
        {
            Version version = null;
            if (version == null)
            {
                // No entry assembly when a native host starts the process (e.g. a test runner).
                Assembly currentAssem = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                version = currentAssem.GetName().Version;
            }

            return version;
        }

        private static void DisplayDebugInfo(TrackingResponse response)
        {
        }

        private static string GetOSVersion()
        {
            // Environment.OSVersion text, used by GetTracker as the user agent.
            return Environment.OSVersion.ToString();
        }

        private static bool IsWindows7OrLower
        {
            get
            {
                int versionMajor = Environment.OSVersion.Version.Major;
                int versionMinor = Environment.OSVersion.Version.Minor;
                double version = versionMajor + (double)versionMinor / 10;
                return version <= 6.1;
            }
        }

        private static string IsPiwikServerAvailable()
        {
            string server = "";
            var available = GSP.Get<IOnlineTranslationService>()?.CheckServerAvailable();
            server = available == true ? "online" : "offline";
            return server;
        }

        private static void SavePiwikData(PiwikData data)
        {
            try
            {
                // A null object writes nothing and leaves any existing file as it was.
                if(data != null)
                {
                    // JavaScriptSerializer writes both long properties as plain JSON numbers.
                    var javaScriptSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var jsonStr = javaScriptSerializer.Serialize(data);

                    // ISettingsService must be registered with GSP; if it is not, the exception is
                    // caught and the save is skipped.
                    var pathDir = GSP.Get<ISettingsService>().GetCylaniaUserFolder();
                    pathDir = Path.Combine(pathDir, PiwikDataFile);
                    // Overwrites the whole file every time the tracker is built.
                    File.WriteAllText(pathDir, jsonStr);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
        }

        private static PiwikData ReadPiwikData()
        {
            PiwikData data = null;

            try
            {
                var path = GSP.Get<ISettingsService>().GetCylaniaUserFolder();
                path = Path.Combine(path, PiwikDataFile);
                // A missing file and any read or parse error both leave data null, which
                // GetTracker treats as a first run.
                if (File.Exists(path))
                {
                    var jsonStr = File.ReadAllText(path);
                    var javaScriptSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    data = javaScriptSerializer.Deserialize<PiwikData>(jsonStr);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }

            return data;
        }

        private static Dictionary<string, object> ToDictionary<T>(T obj)
        {
            if (obj != null)
            {
                var dict = new Dictionary<string, object>();
                // Every runtime property's value is taken with GetValue, so a getter that throws
                // aborts the conversion.
                foreach (var prop in obj.GetType().GetRuntimeProperties())
                {
                    dict[prop.Name] = prop.GetValue(obj, null);
                }

                // An object with no properties returns null, the same as a null input; RecordEvent
                // replaces both with an empty dictionary.
                if (dict.Count > 0)
                    return dict;
            }

            return null;
        }
    }
}
