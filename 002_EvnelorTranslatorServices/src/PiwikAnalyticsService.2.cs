/*
 * Sends usage analytics to a Piwik tracking server: page views, events, errors, translations,
 * downloads and pings. Most Record methods turn their arguments into a category, action, name and
 * value. They hand these to a new background thread, which gets the one shared tracker from
 * GetTracker, sends the data and swallows any failure. GetTracker builds that tracker once under a
 * lock: it loads a visit counter from a JSON file in the user folder, fills custom variables from
 * AnalyticsInfo and saves the incremented count. Events queued in the database context are
 * replayed and deleted by SendOfflineEvents, at construction and after any send while the pending
 * flag is set.
 */
using Piwik.Tracker;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web.Script.Serialization;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services.Misc;
using Evnelor.Translator.Services.Piwik;

namespace Evnelor.Translator.Services
{
    public class PiwikAnalyticsService : IAnalyticsService
    {
        /// <summary>
        /// Prefix for every tracked URL; a page name is appended after a slash.
        /// </summary>
        private const string SiteDomain = @"https://translator-app.example";
        private const string PiwikBaseUrl = @"https://analytics-host.example/piwik.php";
        private const int SiteId = 14;
        /// <summary>
        /// File name only; it is joined to the user folder from the settings service on every read
        /// and write.
        /// </summary>
        private const string PiwikDataFile = "piwikData.json";
                   
        private readonly Version version;
        private readonly string osVersion = "";
        private string userId = "";

        /// <summary>
        /// Built lazily by GetTracker and then shared by every worker thread; null until the first
        /// send.
        /// </summary>
        private PiwikTracker _tracker = null;
        /// <summary>
        /// Holds the queued events that SendOfflineEvents replays and deletes one by one.
        /// </summary>
        private PiwikContext _dbContext = null;
        /// <summary>
        /// Checked after each page view or event send to decide whether to start another replay of
        /// queued events; SendOfflineEvents clears it once a replay finishes without throwing.
        /// </summary>
        private bool _offlineEventsExists = false;

        /// <summary>
        /// The context and osVersion are set before SendOfflineEvents starts its thread, because
        /// that thread reads the context and may build the tracker, which uses osVersion as its
        /// user agent.
        /// </summary>
        public PiwikAnalyticsService()
        {
            _dbContext = PiwikContext.GetNewDbContext();
            osVersion = GetOSVersion();
            version = GetAppVersion();
            SendOfflineEvents();
        }
           
        public void RecordPageView(string pageName)
        {
            // Sending happens off the caller's thread, and both catch blocks swallow every
            // exception, so a slow or failing server never delays or breaks the caller.
            var thread = new Thread(() =>
            {
                try
                {
                    var tracker = GetTracker();
                    // For a page name "settings" the URL is SiteDomain followed by "/settings".
                    var fullUrl = $"{SiteDomain}/{pageName}";
                    tracker?.SetUrl(fullUrl);
                    var trackingResponse = tracker.DoTrackPageView(pageName);

                    if (_offlineEventsExists)
                        SendOfflineEvents();                    
                }
                catch (WebException)
                {
                }
                catch (Exception)
                {
                }
            })
            {
                // A background thread does not keep the process alive on exit. Copying the
                // caller's cultures makes the worker, and a tracker built on it, see the same
                // language and number formats.
                IsBackground = true,
                Name = "piwikTracker Thread",
                CurrentCulture = Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture,
            };

            thread.Start();

        }

        /// <summary>
        /// An anonymous object such as new { a = 1, b = "x" } becomes the event name "a:1, b:x"
        /// with no value. A null or property-less object gives an empty dictionary and so an empty
        /// name.
        /// </summary>
        public void RecordEvent(string category, string action, object paramsDynamic)
        {
            RefreshExtraProperties();
            var dict = ToDictionary(paramsDynamic) ?? new Dictionary<string, object>();
            var list = new List<string>(dict.Count);
            foreach (var kv in dict)
            {
                list.Add($"{kv.Key}:{kv.Value}");
            }
            // A string third argument resolves to the four-parameter overload, so the joined text
            // becomes the event name and the value is null.
            RecordEvent(category, action, string.Join(", ", list));
        }

        /// <summary>
        /// Produces the same "key:value, key:value" name as the object overload, in the
        /// dictionary's enumeration order; dictParams must not be null because its Count is read
        /// first.
        /// </summary>
        public void RecordEvent(string category, string action, Dictionary<string, object> dictParams)
        {
            RefreshExtraProperties();
            var list = new List<string>(dictParams.Count);
            foreach (var kv in dictParams)
            {
                list.Add($"{kv.Key}:{kv.Value}");
            }
            RecordEvent(category, action, string.Join(", ", list));
        }

        /// <summary>
        /// Sends an event with no name or value; the four-argument overload below does the actual
        /// send.
        /// </summary>
        public void RecordEvent(string category, string action = null)
        {
            RefreshExtraProperties();
            RecordEvent(category, action, null, null);
        }

        public void RecordEvent(string category, string action, string name, string value = null)
        {
            // Updates the custom variables on the existing tracker before the send, so each event
            // carries the current settings.
            RefreshExtraProperties();
            var thread = new Thread(() =>
                {
                    try
                    {
                        var tracker = GetTracker();
                        var trackingResponse = tracker?.DoTrackEvent(category, action, name, value);

                        if (_offlineEventsExists)
                            SendOfflineEvents();
                    }
                    catch (WebException)
                    {
                    }
                    catch (Exception)
                    {
                    }
                })
            {
                IsBackground = true,
                Name = "piwikTracker Thread",
                CurrentCulture = Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture,
            };

            thread.Start();
        }

        /// <summary>
        /// Recorded under category "limit" with action "source-target", for example "en-de"; the
        /// value defaults to "1".
        /// </summary>
        public void RecordLimit(string name, string sourceCode, string targetCode, string value = "1")
        {
            RecordEvent("limit", $"{sourceCode}-{targetCode}", name, value);
        }

        public void RecordException(Exception exception)
        {
            try
            {
                if (exception != null)
                {
                    var stackTrace = new StackTrace(exception, true);
                    // For an exception's trace the last frame is the outermost method the
                    // exception passed through. File name and line need symbol files; without them
                    // the file part comes out empty and the line as 0.
                    var frame = stackTrace.FrameCount > 0 ? stackTrace.GetFrame(stackTrace.FrameCount - 1) : null;
                    var fileName = frame?.GetFileName();
                    var line = frame?.GetFileLineNumber();
                    var method = frame?.GetMethod()?.Name;

                    var category = "error";
                    var action = "exception";
                    // Produces a name such as "Main.cs, 42, Load, NullReferenceException,
                    // message", sent under category "error", action "exception".
                    var parameters = $"{Path.GetFileName(fileName)}, {line}, {method}, {exception.GetType().Name}, {exception.Message}";
                    RecordEvent(category, action, parameters);
                }
            }
            catch (Exception)
            {
            }
        }

        public void RecordWebError(Exception exception, string description)
        {
            try
            {
                if (exception != null)
                {
                    // A web error is reported only when the translation service is registered and
                    // says its server is reachable; otherwise the method returns and nothing is
                    // sent.
                    var service = GSP.Get<IOnlineTranslationService>();
                    var noServer = service == null || !service.CheckServerAvailable();

                    if (noServer)
                        return;

                    var stackTrace = new StackTrace(exception, true);
                    var frame = stackTrace.FrameCount > 0 ? stackTrace.GetFrame(stackTrace.FrameCount - 1) : null;
                    var fileName = frame?.GetFileName();
                    var line = frame?.GetFileLineNumber();
                    var method = frame?.GetMethod()?.Name;

                    var category = "error";
                    var action = "web server";
                    var parameters = $"{Path.GetFileName(fileName)}, {line}, {method}, {description}, {exception.Message}";
                    RecordEvent(category, action, parameters);
                }
            }
            catch (Exception)
            {
            }
        }

        public void RecordLogicError(string description)
        {
            try
            {
                var category = "error";
                var action = "logic error";
                RecordEvent(category, action, description);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Called with ("text", "en", "de", 120), this sends category "translate", action "en-de",
        /// name "text", value "120".
        /// </summary>
        public void RecordTranslate(string type, string sourceCode, string targetCode, int length)
        {
            var category = "translate";
            var action = $"{sourceCode}-{targetCode}";
            var name = type;
            RecordEvent(category, action, name, $"{length}");
        }
        public void RecordDownload(IDownloadItem downloadItem, long range, bool start)
        {
            // Unlike the RecordEvent path, this sends directly with the download's own URL and
            // does not check for queued events.
            var thread = new Thread(() =>
            {
                try
                {
                    if (downloadItem != null)
                    {
                        var tracker = GetTracker();
                        var fullUrl = $"{SiteDomain}/{downloadItem.ServerPath}";
                        tracker?.SetUrl(fullUrl);

                        var category = "download";
                        var action = downloadItem.Language.Code ?? "";
                        // Keeps only the part of the type's description after its last underscore,
                        // so a description "a_b" gives the name "b".
                        var name = downloadItem.Type.ToDescription().Split('_').LastOrDefault() ?? "";
                        var value = $"{downloadItem.CompressedSize}";
                        var trackingResponse = tracker?.DoTrackEvent(category, action, name, value);
                        DisplayDebugInfo(trackingResponse);
                    }
                }
                catch (Exception)
                {
                }
            })
            {
                IsBackground = true,
                Name = "piwikTracker Thread",
                CurrentCulture = Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture,
            };

            thread.Start();
        }
        /// <summary>
        /// Runs on the caller's thread rather than a worker, but still swallows every exception.
        /// </summary>
        public void RecordPing()
        {
            try
            {
                var tracker = GetTracker();
                var trackingResponse = tracker?.DoPing();
                DisplayDebugInfo(trackingResponse);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Slots 1–35 are filled except 23, matching the block in GetTracker. Optional values that
        /// are null or empty are skipped, so this call does not rewrite their slots.
        /// </summary>
        public void RefreshExtraProperties()
        {
            // Before the tracker exists there is nothing to update; GetTracker sets the slots.
            if (_tracker == null)
                return;

            var analytics = AnalyticsInfo.Instance;

            _tracker.SetCustomVariable(1, "voice_speed", analytics.voice_speed.ToString());
            _tracker.SetCustomVariable(2, "automatic_speak", OnOff(analytics.automatic_speak));
            _tracker.SetCustomVariable(3, "menu_bar", OnOff(analytics.menu_bar));
            _tracker.SetCustomVariable(4, "auto_start", OnOff(analytics.auto_start));
            _tracker.SetCustomVariable(5, "transliteration", OnOff(analytics.transliteration));
            _tracker.SetCustomVariable(6, "use_enter", OnOff(analytics.use_enter));
            _tracker.SetCustomVariable(7, "translated_paragraphs", OnOff(analytics.translated_paragraphs));
            _tracker.SetCustomVariable(8, "interface_alighment", analytics.interface_alighment);
            // Fixed-point with the current culture's default decimals, for example 14 becomes
            // "14.00" in a culture using a dot.
            _tracker.SetCustomVariable(9, "font_size", analytics.font_size.ToString("F"));
            _tracker.SetCustomVariable(10, "panel_language_from", OnOff(analytics.panel_language_from));
            _tracker.SetCustomVariable(11, "panel_language_to", OnOff(analytics.panel_language_to));
            _tracker.SetCustomVariable(12, "panel_left", OnOff(analytics.panel_left));
            _tracker.SetCustomVariable(13, "language_to", analytics.language_to);
            _tracker.SetCustomVariable(14, "language_from", analytics.language_from);
            _tracker.SetCustomVariable(15, "system_language", analytics.system_language);
            _tracker.SetCustomVariable(16, "app_language", analytics.app_language);
            _tracker.SetCustomVariable(17, "app_version", analytics.app_version);
            _tracker.SetCustomVariable(18, "os_version", analytics.os_version);
            _tracker.SetCustomVariable(19, "platform", analytics.platform);
            if (!string.IsNullOrEmpty(analytics.country)) _tracker.SetCustomVariable(20, "country", analytics.country);
            if (!string.IsNullOrEmpty(analytics.city)) _tracker.SetCustomVariable(21, "city", analytics.city);
            if (!string.IsNullOrEmpty(analytics.region)) _tracker.SetCustomVariable(22, "region", analytics.region);
            if (!string.IsNullOrEmpty(analytics.device_id)) _tracker.SetCustomVariable(24, "device_id", analytics.device_id);
            _tracker.SetCustomVariable(25, "payment_state", analytics.payment_state);
            _tracker.SetCustomVariable(26, "sku", analytics.sku);
            if (!string.IsNullOrEmpty(analytics.utm_source)) _tracker.SetCustomVariable(27, "utm_source", analytics.utm_source);
            _tracker.SetCustomVariable(28, "is_authorized", analytics.is_authorized.ToString());
            if (!string.IsNullOrEmpty(analytics.utm_term)) _tracker.SetCustomVariable(29, "utm_term", analytics.utm_term);
            if (!string.IsNullOrEmpty(analytics.utm_content)) _tracker.SetCustomVariable(30, "utm_content", analytics.utm_content);
            if (!string.IsNullOrEmpty(analytics.utm_medium)) _tracker.SetCustomVariable(31, "utm_medium", analytics.utm_medium);
            if (!string.IsNullOrEmpty(analytics.email)) _tracker.SetCustomVariable(32, "email", analytics.email);
            _tracker.SetCustomVariable(33, "cylania_id", analytics.cylania_id.ToString());
            // Sent as day-month-year with 24-hour time; the slot is left untouched when no end
            // date is set.
            if (analytics.licence_end_date.HasValue) _tracker.SetCustomVariable(34, "licence_end_date", analytics.licence_end_date.Value.ToString("dd-MM-yyyy HH:mm:ss")); 
            _tracker.SetCustomVariable(35, "app_store", analytics.app_store);
        }
                    
        private static string OnOff(bool value)
        {
            return value ? "on" : "off";
        }
        /// <summary>
        /// Builds the tracker once and reuses it. Each build counts as one new visit: the count
        /// read from the file goes out with this visit, and the count plus one is saved. On first
        /// run the count is 0 and 1 is saved; the next build sends 1 and saves 2. Synchronized, so
        /// threads that ask at the same time share one build.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private PiwikTracker GetTracker()
        {
            // The lock from MethodImplOptions.Synchronized makes the null check and build atomic,
            // so concurrent workers cannot create two trackers or bump the visit count twice.
            if (_tracker == null)
            {
                var analytics = AnalyticsInfo.Instance;

                var data = ReadPiwikData();
                // A missing or unreadable file starts a fresh history: count 0 and a first-visit
                // stamp in seconds since the Unix epoch.
                if (data == null)
                    data = new PiwikData
                    {
                        VisitCount = 0,
                        FirstVisitStamp = (long)(DateTime.UtcNow - DateTimeUtils.UnixEpoch).TotalSeconds,
                    };

                _tracker = new PiwikTracker(SiteId, PiwikBaseUrl)
                {
                    VisitCount = data.VisitCount,
                    CreateTs = data.FirstVisitStamp,
                };

                _tracker.SetUserAgent(osVersion);
                _tracker.SetUserId(analytics.analytics_uid);
                // Runs on the worker thread, whose culture was copied from the thread that started
                // it, so the browser language follows the application's culture.
                var culture = Thread.CurrentThread.CurrentCulture;
                var code = culture.TwoLetterISOLanguageName ?? "";
                _tracker.SetBrowserLanguage(code);

                // Same assignments as RefreshExtraProperties, repeated here because that method
                // returns early while _tracker is still null.
                _tracker.SetCustomVariable(1, "voice_speed", analytics.voice_speed.ToString());
                _tracker.SetCustomVariable(2, "automatic_speak", OnOff(analytics.automatic_speak));
                _tracker.SetCustomVariable(3, "menu_bar", OnOff(analytics.menu_bar));
                _tracker.SetCustomVariable(4, "auto_start", OnOff(analytics.auto_start));
                _tracker.SetCustomVariable(5, "transliteration", OnOff(analytics.transliteration));
                _tracker.SetCustomVariable(6, "use_enter", OnOff(analytics.use_enter));
                _tracker.SetCustomVariable(7, "translated_paragraphs", OnOff(analytics.translated_paragraphs));
                _tracker.SetCustomVariable(8, "interface_alighment", analytics.interface_alighment);
                _tracker.SetCustomVariable(9, "font_size", analytics.font_size.ToString("F"));
                _tracker.SetCustomVariable(10, "panel_language_from", OnOff(analytics.panel_language_from));
                _tracker.SetCustomVariable(11, "panel_language_to", OnOff(analytics.panel_language_to));
                _tracker.SetCustomVariable(12, "panel_left", OnOff(analytics.panel_left));
                _tracker.SetCustomVariable(13, "language_to", analytics.language_to);
                _tracker.SetCustomVariable(14, "language_from", analytics.language_from);
                _tracker.SetCustomVariable(15, "system_language", analytics.system_language);
                _tracker.SetCustomVariable(16, "app_language", analytics.app_language);
                _tracker.SetCustomVariable(17, "app_version", analytics.app_version);
                _tracker.SetCustomVariable(18, "os_version", analytics.os_version);
                _tracker.SetCustomVariable(19, "platform", analytics.platform);
                if (!string.IsNullOrEmpty(analytics.country)) _tracker.SetCustomVariable(20, "country", analytics.country);
                if (!string.IsNullOrEmpty(analytics.city)) _tracker.SetCustomVariable(21, "city", analytics.city);
                if (!string.IsNullOrEmpty(analytics.region)) _tracker.SetCustomVariable(22, "region", analytics.region);
                if (!string.IsNullOrEmpty(analytics.device_id)) _tracker.SetCustomVariable(24, "device_id", analytics.device_id);
                _tracker.SetCustomVariable(25, "payment_state", analytics.payment_state);
                _tracker.SetCustomVariable(26, "sku", analytics.sku);
                if (!string.IsNullOrEmpty(analytics.utm_source)) _tracker.SetCustomVariable(27, "utm_source", analytics.utm_source);
                _tracker.SetCustomVariable(28, "is_authorized", analytics.is_authorized.ToString());
                if (!string.IsNullOrEmpty(analytics.utm_term)) _tracker.SetCustomVariable(29, "utm_term", analytics.utm_term);
                if (!string.IsNullOrEmpty(analytics.utm_content)) _tracker.SetCustomVariable(30, "utm_content", analytics.utm_content);
                if (!string.IsNullOrEmpty(analytics.utm_medium)) _tracker.SetCustomVariable(31, "utm_medium", analytics.utm_medium);
                if (!string.IsNullOrEmpty(analytics.email)) _tracker.SetCustomVariable(32, "email", analytics.email);
                _tracker.SetCustomVariable(33, "cylania_id", analytics.cylania_id.ToString());
                if (analytics.licence_end_date.HasValue) _tracker.SetCustomVariable(34, "licence_end_date", analytics.licence_end_date.Value.ToString("dd-MM-yyyy HH:mm:ss"));
                _tracker.SetCustomVariable(35, "app_store", analytics.app_store);

                // Marks this as a new visit to match the incremented count. SavePiwikData swallows
                // write errors, so a failed save repeats the same count on the next start.
                _tracker.SetForceNewVisit();
                data.VisitCount += 1;
                SavePiwikData(data);

            }
            return _tracker;
        }
        private void SendOfflineEvents()
        {
            // Runs on its own background thread so construction does not block on the network or
            // the database.
            var thread = new Thread(() =>
                {
                    try
                    {
                        var tracker = GetTracker();
                        if (tracker != null && _dbContext != null)
                        {
                            // Iterates a snapshot from ToList because rows are removed from the
                            // set inside the loop.
                            foreach (var piwikEvent in _dbContext.Events.ToList())
                            {
                                // Rows with a page name are replayed as page views with their URL;
                                // all other rows are replayed as events.
                                if (!string.IsNullOrWhiteSpace(piwikEvent.PageName))
                                {
                                    var fullUrl = $"{SiteDomain}/{piwikEvent.PageName}";
                                    tracker?.SetUrl(fullUrl);
                                    tracker.DoTrackPageView(piwikEvent.PageName);
                                }
                                else
                                {
                                    tracker.DoTrackEvent(piwikEvent.Category, piwikEvent.Action, piwikEvent.Name, piwikEvent.Value);
                                }
                                _dbContext.Events.Remove(piwikEvent);
                                // Saved per row, so a throw inside the loop keeps only the rows
                                // not yet sent.
                                _dbContext.SaveChanges();
                            }
                        }
                        // Reached only when the loop finishes or there was nothing to send; an
                        // exception skips this, leaving the flag as it was.
                        _offlineEventsExists = false;
                    }
                    catch (Exception)
                    {
                    }
                })
            {
                IsBackground = true,
                Name = "piwikTracker Thread",
                CurrentCulture = Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture,
            };

            thread.Start();
        }

        public static Version GetAppVersion()
        {
            Version version = null;
            if (version == null)
            {
                // Takes the version of the process's entry assembly, not of this library.
                var asm = Assembly.GetEntryAssembly();
                version = asm.GetName().Version;
            }
            return version;
        }

        private static void DisplayDebugInfo(TrackingResponse response)
        {
        }
        private static string GetOSVersion()
        {
            return Environment.OSVersion.ToString();
        }
        private static bool IsWindows7OrLower
        {
            get
            {
                var versionMajor = Environment.OSVersion.Version.Major;
                var versionMinor = Environment.OSVersion.Version.Minor;
                // Major plus minor over ten, so 6.1 gives 6.1 and returns true, while 6.2 gives
                // 6.2 and returns false.
                var version = versionMajor + (versionMinor / 10.0);
                return version <= 6.1;
            }
        }
        private static string IsPiwikServerAvailable()
        {
            var result = "";

            var service = GSP.Get<IOnlineTranslationService>();
            var online = service?.CheckServerAvailable();
            // Gives "online" only when the service exists and reports true; a missing service or
            // false gives "offline".
            result = online == true ? "online" : "offline";

            return result;
        }
        private static void SavePiwikData(PiwikData data)
        {
            try
            {
                if (data != null)
                {
                    // Writes the whole object as JSON, replacing the previous file; any failure,
                    // including a missing settings service, is swallowed.
                    var serializer = new JavaScriptSerializer();
                    var json = serializer.Serialize(data);

                    var folder = GSP.Get<ISettingsService>().GetCylaniaUserFolder();
                    folder = Path.Combine(folder, PiwikDataFile);
                    File.WriteAllText(folder, json);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Returns null when the file is missing or cannot be read or parsed; GetTracker treats
        /// null as a first run.
        /// </summary>
        private static PiwikData ReadPiwikData()
        {
            PiwikData data = null;
            try
            {
                var folder = GSP.Get<ISettingsService>().GetCylaniaUserFolder();
                folder = Path.Combine(folder, PiwikDataFile);
                if (File.Exists(folder))
                {
                    var json = File.ReadAllText(folder);
                    var serializer = new JavaScriptSerializer();
                    data = serializer.Deserialize<PiwikData>(json);
                }
            }
            catch (Exception)
            {
            }
            return data;
        }

        private static Dictionary<string, object> ToDictionary<T>(T obj)
        {
            // Null input fails this test and returns null, as does an object with no properties;
            // callers substitute an empty dictionary.
            if (obj is object)
            {
                // Reads every property of the runtime type, not the declared type T, so an
                // anonymous object passed as object still exposes its members.
                var properties = obj.GetType().GetRuntimeProperties();
                var dictionary = new Dictionary<string, object>();
                foreach (var property in properties)
                {
                    dictionary[property.Name] = property.GetValue(obj);
                }
                if (dictionary.Any())
                    return dictionary;
            }
            return null;
        }
    }
}
