// Stand-in for the AmplitudeSharp library, written from its callers (AmplitudeAnalyticsService): only the
// members they call. Track and Identify return at once; the requests are POSTed in call order on a
// background task, and Dispose waits until every request made so far has been sent.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AmplitudeSharp
{
    public class UserProperties
    {
        public string UserId { get; set; }
        public string AppVersion { get; set; }
        public Dictionary<string, object> ExtraProperties { get; } = new Dictionary<string, object>();
    }

    public class DeviceProperties
    {
        public string DeviceId { get; set; }
    }

    public class AmplitudeService : IDisposable
    {
        private readonly string _apiKey;
        private readonly string _baseUrl = ConfigurationManager.AppSettings["amplitudeUrl"] ?? "https://api.amplitude.com";
        private readonly long _sessionId = Now;
        private readonly object _gate = new object();
        private Task _sending = Task.CompletedTask;
        private string _userId;
        private string _deviceId;

        public static AmplitudeService Instance { get; private set; }

        private AmplitudeService(string apiKey)
        {
            _apiKey = apiKey;
        }

        private static long Now => (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;

        public static AmplitudeService Initialize(string apiKey) => Instance = new AmplitudeService(apiKey);

        public void Track(string eventName, object properties = null)
        {
            Send("/httpapi", "event", new[]
            {
                new Dictionary<string, object>
                {
                    ["event_type"] = eventName, ["user_id"] = _userId, ["device_id"] = _deviceId,
                    ["event_properties"] = properties ?? new Dictionary<string, object>(),
                    ["time"] = Now, ["session_id"] = _sessionId
                }
            });
        }

        /// <summary>
        /// Sends the user properties (the extra ones plus app_version); the ids are kept for later events.
        /// </summary>
        public void Identify(UserProperties user, DeviceProperties device)
        {
            _userId = user.UserId;
            _deviceId = device?.DeviceId;
            var properties = new Dictionary<string, object>(user.ExtraProperties) { ["app_version"] = user.AppVersion };
            Send("/identify", "identification", new Dictionary<string, object>
            {
                ["user_id"] = _userId, ["device_id"] = _deviceId, ["user_properties"] = properties
            });
        }

        public void Dispose()
        {
            _sending.Wait();
        }

        /// <summary>
        /// The form is built now, on the caller's thread; only the POST waits its turn. A failed POST is dropped.
        /// </summary>
        private void Send(string path, string field, object data)
        {
            var form = new NameValueCollection { { "api_key", _apiKey }, { field, new JavaScriptSerializer().Serialize(data) } };
            lock (_gate)
            {
                _sending = _sending.ContinueWith(_ =>
                {
                    try
                    {
                        using (var client = new WebClient())
                            client.UploadValues(_baseUrl + path, form);
                    }
                    catch (WebException ex)
                    {
                        Debug.WriteLine(ex);
                    }
                }, TaskScheduler.Default);
            }
        }
    }
}
