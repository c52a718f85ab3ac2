// Stand-in for the Piwik.Tracker library, written from its callers (PiwikAnalyticsService): only the members
// they call. Each Do* call sends one tracking request (HTTP GET to the tracker URL) synchronously and
// throws when the request fails.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Piwik.Tracker
{
    public enum Scopes
    {
        Visit
    }

    public class TrackingResponse
    {
        public HttpStatusCode HttpStatusCode { get; set; }
    }

    public static class DateTimeUtils
    {
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    public class PiwikTracker
    {
        private static readonly Random Random = new Random();

        private readonly int _siteId;
        private readonly string _apiUrl;
        // Slot number -> [name, value], sent as the visit's custom variables (_cvar). Locked: the callers set
        // slots on their own thread while sends run on others.
        private readonly Dictionary<string, string[]> _customVariables = new Dictionary<string, string[]>();
        private string _visitorId = Guid.NewGuid().ToString("N").Substring(0, 16);
        private string _url;
        private string _userAgent;
        private string _userId;
        private string _language;
        private bool _forceNewVisit;

        public long VisitCount { get; set; }
        public long CreateTs { get; set; }

        public PiwikTracker(int siteId, string apiUrl)
        {
            _siteId = siteId;
            _apiUrl = apiUrl;
        }

        public void SetUrl(string url) => _url = url;

        public void SetUserAgent(string userAgent) => _userAgent = userAgent;

        public void SetBrowserLanguage(string language) => _language = language;

        public void SetForceNewVisit() => _forceNewVisit = true;

        /// <summary>
        /// The visitor id follows the user id (first 16 hex digits of its SHA-1), so a user keeps one visitor.
        /// </summary>
        public void SetUserId(string userId)
        {
            _userId = userId;
            if (string.IsNullOrEmpty(userId))
                return;
            using (var sha1 = SHA1.Create())
                _visitorId = string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(userId)).Take(8).Select(b => b.ToString("x2")));
        }

        public void SetCustomVariable(int id, string name, string value, Scopes scope = Scopes.Visit)
        {
            lock (_customVariables)
                _customVariables[id.ToString()] = new[] { name, value };
        }

        public TrackingResponse DoTrackPageView(string documentTitle) => Send("action_name", documentTitle);

        public TrackingResponse DoTrackEvent(string category, string action, string name = null, string value = null)
            => Send("e_c", category, "e_a", action, "e_n", name, "e_v", value);

        public TrackingResponse DoPing() => Send("ping", "1");

        /// <summary>
        /// Builds the query from the tracker's state plus the given name/value pairs (null values are left out).
        /// new_visit is sent once, with the first request after SetForceNewVisit.
        /// </summary>
        private TrackingResponse Send(params string[] pairs)
        {
            string cvar;
            lock (_customVariables)
                cvar = _customVariables.Count > 0 ? new JavaScriptSerializer().Serialize(_customVariables) : null;
            var values = new List<string>
            {
                "idsite", _siteId.ToString(), "rec", "1", "apiv", "1", "r", Random.Next(100000, 1000000).ToString(),
                "uid", _userId, "_idvc", VisitCount.ToString(), "_idts", CreateTs.ToString(),
                "new_visit", _forceNewVisit ? "1" : null,
                "_cvar", cvar,
                "_id", _visitorId, "url", _url
            };
            values.AddRange(pairs);
            var query = Enumerable.Range(0, values.Count / 2).Where(i => values[2 * i + 1] != null)
                .Select(i => values[2 * i] + "=" + Uri.EscapeDataString(values[2 * i + 1]));

            var request = (HttpWebRequest)WebRequest.Create(_apiUrl + "?" + string.Join("&", query));
            request.UserAgent = _userAgent;
            if (!string.IsNullOrEmpty(_language))
                request.Headers[HttpRequestHeader.AcceptLanguage] = _language;
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                _forceNewVisit = false;
                return new TrackingResponse { HttpStatusCode = response.StatusCode };
            }
        }
    }
}
