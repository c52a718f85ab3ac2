/*
 * Drives the analytics aggregator from GSP and checks what reached the server that ServiceFixture
 * runs, by reading back that server's Piwik and Amplitude logs as JSON arrays. Each test records
 * through IAnalyticsService and then polls with Until until a matching record appears. Received
 * first flushes Amplitude by disposing its instance. Records are matched by their content, usually
 * a fresh GUID, and the newest match wins, so entries left in the log by other tests do not
 * interfere. Two tests build a new AnalyticsServiceAggregator before recording, so they check what
 * happens at a fresh start: persisted visit data and database rows that are replayed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using AmplitudeSharp;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services;
using Evnelor.Translator.Services.Misc;
using Evnelor.Translator.Services.Piwik;
using Xunit;
using Record = System.Collections.Generic.Dictionary<string, object>;

namespace Evnelor.Translator.Tests
{
    /// <summary>
    /// The analytics calls through the aggregator, read back from what the stand-in server received.
    /// Piwik sends on background threads and Amplitude queues its posts, so reads wait for delivery.
    /// </summary>
    [Collection("services")]
    public class AnalyticsTests
    {
        /// <summary>
        /// One serializer serves every read. DeserializeObject turns JSON objects into
        /// Dictionary&lt;string, object&gt; (the Record alias) and arrays into object[], and the
        /// casts below rely on both shapes.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Resolved through GSP on each use rather than cached in a field.
        /// </summary>
        private static IAnalyticsService Analytics => GSP.Get<IAnalyticsService>();

        private static void Until(Func<bool> done)
        {
            // Polls every 100 ms for up to 10 seconds. The assert inside the loop fails the test
            // once the deadline passes, so a record that never arrives gives a timeout message
            // instead of a hang.
            for (var stop = DateTime.UtcNow.AddSeconds(10); !done(); Thread.Sleep(100))
            {
                Assert.True(DateTime.UtcNow < stop, "Timed out waiting for the analytics to arrive");
            }
        }

        /// <summary>
        /// The latest record of the kind that matches, once one has arrived (Amplitude is flushed first).
        /// </summary>
        private static Record Received(string kind, Func<Record, bool> match)
        {
            // Amplitude keeps its posts in a queue, so disposing the instance pushes them out
            // before polling starts. Piwik gets no flush.
            if (kind == "amplitude")
            {
                AmplitudeService.Instance.Dispose();
            }
            // The lambda assigns this inside its condition, so the match from the successful poll
            // is the one returned.
            Record found = null;
            Until(() =>
            {
                // Every poll fetches and parses the whole log for this kind, which is a JSON array
                // of records.
                var records = (object[])Json.DeserializeObject(ServiceFixture.Received(kind));
                // LastOrDefault takes the newest match, so an older record with the same fields
                // loses to the one this call caused.
                return (found = records.Cast<Record>().LastOrDefault(match)) != null;
            });
            return found;
        }

        /// <summary>
        /// The latest Piwik request whose fields contain the values given as name/value pairs.
        /// </summary>
        private static Record Piwik(params string[] pairs) =>
            Received("piwik", r => Enumerable.Range(0, pairs.Length / 2).All(i => r.TryGetValue(pairs[2 * i], out var v) && ((string)v).Contains(pairs[2 * i + 1])));

        /// <summary>
        /// An Amplitude post carries its event as the first element of an "event" array. A post
        /// without one, such as an identify, yields an empty Record, so match lambdas can probe it
        /// without throwing.
        /// </summary>
        private static Record Event(Record amplitude) =>
            amplitude.TryGetValue("event", out var e) ? (Record)((object[])e)[0] : new Record();

        /// <summary>
        /// Matches event_type exactly and returns the event itself, not the post around it.
        /// </summary>
        private static Record Amplitude(string eventType) =>
            Event(Received("amplitude", r => Event(r).TryGetValue("event_type", out var t) && (string)t == eventType));

        /// <summary>
        /// A missing field comes back as null, so a comparison with an expected array fails at that
        /// position instead of throwing.
        /// </summary>
        private static object[] Fields(Record r, params string[] names) =>
            names.Select(n => r.TryGetValue(n, out var v) ? v : null).ToArray();

        [Fact]
        public void PageViewReachesPiwikWithTheVisitVariablesAndAmplitudeAsAnEventNamedAfterThePage()
        {
            Analytics.RecordPageView("App Open");

            var view = Piwik("action_name", "App Open");
            // The url is the base address with the page name appended, spaces kept. The uid is the
            // current AnalyticsInfo user id.
            Assert.Equal(new object[] { "14", "https://app.example/App Open", AnalyticsInfo.Instance.analytics_uid }, Fields(view, "idsite", "url", "uid"));
            // _cvar arrives as an object keyed by index, and each value is a [name, value] pair.
            var variables = (Record)view["_cvar"];
            Assert.Equal(new object[] { "app_store", "cylania" }, (object[])variables["35"]);
            Assert.Equal(new object[] { "automatic_speak", "off" }, (object[])variables["2"]);
            // is_authorized is expected in its ToString form.
            Assert.Equal(new object[] { "is_authorized", AnalyticsInfo.Instance.is_authorized.ToString() }, (object[])variables["28"]);
            Assert.NotNull(Amplitude("App Open"));
        }

        [Fact]
        public void EventFormsReachPiwikAsEventFieldsAndAmplitudeWithTheirProperties()
        {
            // The GUID keeps these four events apart from any earlier events in the log.
            var id = Guid.NewGuid().ToString("N");
            Analytics.RecordEvent("Main screen", id + " name", "method", "star");
            Analytics.RecordEvent("Main screen", id + " dictionary", new Dictionary<string, object> { ["url"] = "u", ["uuid"] = 7 });
            Analytics.RecordEvent("Main screen", id + " object", new { from = "en", to = "de" });
            // An object without properties gives an empty name and no properties.
            Analytics.RecordEvent("Main screen", id + " empty", new object());

            // Expected Piwik e_n and e_v and Amplitude event_properties for each form. A
            // name/value pair becomes e_n/e_v plus a one-entry property object. Dictionaries and
            // objects give "key: value" items joined by ", " as e_n, with no e_v.
            foreach (var (form, name, value, properties) in new[]
            {
                ("name", "method", "star", "{\"method\":\"star\"}"),
                ("dictionary", "url: u, uuid: 7", null, "{\"url\":\"u\",\"uuid\":7}"),
                ("object", "from: en, to: de", null, "{\"from\":\"en\",\"to\":\"de\"}"),
                ("empty", "", null, "{}"),
            })
            {
                // Piwik is searched by e_a containing the id and the form. Amplitude is searched
                // by the event type, which joins category and action with ": ".
                Assert.Equal(new object[] { "Main screen", name, value }, Fields(Piwik("e_a", $"{id} {form}"), "e_c", "e_n", "e_v"));
                Assert.Equal(properties, Json.Serialize(Amplitude($"Main screen: {id} {form}")["event_properties"]));
            }
        }

        [Fact]
        public async Task PingReachesPiwikAndUpdateIdentityReloadsTheInfoIntoAmplitudesIdentify()
        {
            Analytics.RecordPing();
            Assert.NotNull(Piwik("ping", "1"));

            var info = AnalyticsInfo.Instance;
            // Both fields are set to "stale" so the later check passes only if UpdateIdentity
            // really reloaded them.
            info.analytics_uid = info.payment_state = "stale";
            await Analytics.UpdateIdentity();

            // Identify posts carry no event, so they are matched on their endpoint field rather
            // than through Amplitude().
            var identify = (Record)Received("amplitude", r => (string)r["endpoint"] == "/identify")["identification"];
            var user = (Record)identify["user_properties"];
            // user_id is expected to be the settings' app UUID, not analytics_uid. A payment_state
            // of "free" in place of "stale" shows the reload happened.
            Assert.Equal(new object[] { GSP.Get<ISettingsService>().GetAppUuid(), "free", "cylania", info.app_version, "off" },
                new[] { identify["user_id"], user["payment_state"], user["app_store"], user["app_version"], user["menu_bar"] });
        }

        [Fact]
        public void TranslationsLimitsErrorsAndDownloadsReachPiwikWithTheirFields()
        {
            var id = Guid.NewGuid().ToString("N");
            // The exception is thrown and caught so it carries a stack trace, from which the error
            // names take this method's name (see the at string).
            Exception error;
            try
            {
                throw new InvalidOperationException(id);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            Analytics.RecordTranslate("online", "en", id, 250);
            Analytics.RecordLimit("translate", id, "de");
            Analytics.RecordException(error);
            Analytics.RecordWebError(error, "getLanguages");
            Analytics.RecordLogicError(id + " logic");
            Analytics.RecordDownload(new DownloadItem { Language = new Language { Code = id }, Type = ModelType.ocr, CompressedSize = 1234, ServerPath = "models/ocr_de.zip" }, 0, true);

            // Error names contain ", <method>, ", so this test's own method name locates its
            // errors.
            var at = $", {nameof(TranslationsLimitsErrorsAndDownloadsReachPiwikWithTheirFields)}, ";
            // For a translation, e_a joins the source language and the text with "-", and the
            // number is sent as the text "250".
            Assert.Equal(new object[] { "translate", "online", "250" }, Fields(Piwik("e_a", "en-" + id), "e_c", "e_n", "e_v"));
            // A limit event has e_a of text-language and a fixed value of "1".
            Assert.Equal(new object[] { "limit", "translate", "1" }, Fields(Piwik("e_a", id + "-de"), "e_c", "e_n", "e_v"));
            Assert.Equal(new object[] { "error", "exception" }, Fields(Piwik("e_n", at + "InvalidOperationException, " + id), "e_c", "e_a"));
            Assert.Equal(new object[] { "error", "web server" }, Fields(Piwik("e_n", at + "getLanguages, " + id), "e_c", "e_a"));
            Assert.Equal(new object[] { "error", "logic error" }, Fields(Piwik("e_n", id + " logic"), "e_c", "e_a"));
            // A download names ModelType.ocr "Text recognition", sends CompressedSize as the
            // value, and appends ServerPath to the base address as the url.
            Assert.Equal(new object[] { "download", "Text recognition", "1234", "https://app.example/models/ocr_de.zip" }, Fields(Piwik("e_c", "download", "e_a", id), "e_c", "e_n", "e_v", "url"));
        }

        [Fact]
        public void VisitsPersistInPiwikDataAcrossInstancesAndEachNewTrackerStartsANewVisit()
        {
            var file = Path.Combine(GSP.Get<ISettingsService>().GetCylaniaUserFolder(), "piwikData.json");
            // Seeds 41 earlier visits and a first-visit stamp.
            File.WriteAllText(file, "{\"VisitCount\":41,\"FirstVisitStamp\":1500000000}");
            var page = "Visit " + Guid.NewGuid().ToString("N");

            new AnalyticsServiceAggregator();
            Analytics.RecordPageView(page);

            // The new tracker marks new_visit and sends the stored count, 41, as _idvc. The file
            // then holds 42, so the increment is written back after sending.
            Assert.Equal(new object[] { "1", "41", "1500000000" }, Fields(Piwik("action_name", page), "new_visit", "_idvc", "_idts"));
            Assert.Equal("{\"VisitCount\":42,\"FirstVisitStamp\":1500000000}", File.ReadAllText(file));
        }

        [Fact]
        public void EventsKeptInTheDatabaseAreReplayedByANewServiceAndRemovedOnceSent()
        {
            var id = Guid.NewGuid().ToString("N");
            // Two rows: a page view (PageName only) and an event (category, action, name, value).
            using (var db = PiwikContext.GetNewDbContext())
            {
                // Not db.Events.Add: the provider's insert calls last_rows_affected(), which the system SQLite lacks.
                db.Database.ExecuteSqlCommand("INSERT INTO PiwikEvents (PageName) VALUES (@p0); INSERT INTO PiwikEvents (Category, Action, Name, Value) VALUES (@p1, @p2, @p3, @p4)",
                    "Offline " + id, "offline", id, "n", "v");
            }

            // The service replays the stored rows when it is created, on the first call that needs it.
            new AnalyticsServiceAggregator();
            // Any call brings the service into being. A ping is used because its own record does
            // not match the searches below.
            Analytics.RecordPing();

            // The stored page row is sent as a page view with the usual url, and the event row
            // with its stored fields.
            Assert.Equal("https://app.example/Offline " + id, Piwik("action_name", "Offline " + id)["url"]);
            Assert.Equal(new object[] { "offline", "n", "v" }, Fields(Piwik("e_a", id), "e_c", "e_n", "e_v"));
            // Removal is polled as well, since it need not have happened yet when the server log
            // already shows the requests.
            Until(() =>
            {
                using (var db = PiwikContext.GetNewDbContext())
                {
                    return !db.Events.ToList().Any(e => e.Action == id || e.PageName == "Offline " + id);
                }
            });
        }
    }
}
