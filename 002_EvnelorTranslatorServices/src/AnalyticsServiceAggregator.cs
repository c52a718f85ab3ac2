/*
 * Fans analytics calls out to two services, a Piwik one and an Amplitude one, and adds network and
 * log tracing on top. The service list is lazy at two levels: neither the list nor any service
 * exists until a method reads ServicesList.Value and then each entry's Value. As a result, the
 * Amplitude constructor's initialize and identify happen on the first recorded call, not when the
 * aggregator is built. Ordinary Record methods forward to each service in list order. Request,
 * response, websocket and log tracing runs only when the main window's BackensterConfig enables
 * success network logs, and it reaches the first service in the list alone. Error responses go to
 * every service without that check.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.Services
{
    public class AnalyticsServiceAggregator : IAnalyticsService
    {
        /// <summary>
        /// List order matters: RecordEventToMatomo sends to index 0, which is the Piwik service, so
        /// adding or reordering entries changes where tracing goes.
        /// </summary>
        public Lazy<List<Lazy<IBaseAnalyticsService>>> ServicesList = new Lazy<List<Lazy<IBaseAnalyticsService>>>(() => new List<Lazy<IBaseAnalyticsService>>
            {
                new Lazy<IBaseAnalyticsService>(() => new PiwikAnalyticsService()),
                new Lazy<IBaseAnalyticsService>(() => new AmplitudeAnalyticsService()),
            });

        public AnalyticsServiceAggregator()
        {
            // Registers this instance with GSP under IAnalyticsService. CustomWebClient fetches it
            // with GSP.Get<IAnalyticsService>() and skips its logging when that gives null.
            GSP.Add<IAnalyticsService>(this);
        }

        public void RecordPageView(string pageName)
        {
            // Services run one after another on the calling thread. An exception from one ends the
            // loop, so the services after it miss the call.
            foreach(var service in ServicesList.Value)
            {
                service.Value.RecordPageView(pageName);
            }            
        }

        public void RecordPing()
        {
            foreach(var service in ServicesList.Value)
            {
                service.Value.RecordPing();
            }
        }

        public void RecordEvent(string category, string action = null)
        {
            foreach(var service in ServicesList.Value)
            {
                service.Value.RecordEvent(category, action);
            }
        }

        public void RecordEvent(string category, string action, string name, string value = null)
        {
            foreach (var service in ServicesList.Value)
            {
                service.Value.RecordEvent(category, action, name, value);
            }
        }

        public void RecordEvent(string category, string action, Dictionary<string, dynamic> paramsDict)
        {
            foreach (var service in ServicesList.Value)
            {
                service.Value.RecordEvent(category, action, paramsDict);
            }
        }

        public void RecordEvent(string category, string action, dynamic paramsDynamic)
        {
            foreach (var service in ServicesList.Value)
            {
                service.Value.RecordEvent(category, action, paramsDynamic);
            }
        }

        public void RecordLimit(string name, string sourceCode, string targetCode, string value = "1")
        {
            foreach(var service in ServicesList.Value)
            {
                service.Value.RecordLimit(name, sourceCode, targetCode, value);
            }
        }

        public void RecordException(Exception exception)
        {
            foreach(var service in ServicesList.Value)
            {
                service.Value.RecordException(exception);
            }
        }

        public void RecordWebError(Exception exception, string description)
        {
            foreach(var service in ServicesList.Value)
            {
                service.Value.RecordWebError(exception, description);
            }
        }

        public void RecordLogicError(string description)
        {
            foreach (var service in ServicesList.Value)
            {
                service.Value.RecordLogicError(description);
            }
        }

        public void RecordTranslate(string type, string sourceCode, string targetCode, int sourceLength)
        {
            foreach(var service in ServicesList.Value)
            {
                service.Value.RecordTranslate(type, sourceCode, targetCode, sourceLength);
            }
        }

        public void RecordDownload(IDownloadItem downloadItem, long range, bool start)
        {
            foreach(var service in ServicesList.Value)
            {
                service.Value.RecordDownload(downloadItem, range, start);
            }
        }

        /// <summary>
        /// The flag is checked before the body is built, so form data is URL-encoded only when it
        /// will be logged. Keys and values are encoded and joined as a query string, e.g. {q: "a
        /// b", to: "de"} gives "q=a+b&amp;to=de". Null or empty data leaves body null.
        /// </summary>
        public void RecordRequest(string address, string reqId, NameValueCollection data)
        {
            if (IsSuccessNetworkLogsEnabled())
            {
                string body = null;
                if (data != null && data.Count > 0)
                {
                    string delimiter = string.Empty;
                    var sb = new StringBuilder();
                    foreach (var key in data.AllKeys)
                    {
                        sb.Append(delimiter);
                        sb.Append(HttpUtility.UrlEncode(key));
                        sb.Append("=");
                        sb.Append(HttpUtility.UrlEncode(data[key]));
                        delimiter = "&";
                    }
                    body = sb.ToString();
                }
                // body is declared as a string, so this call binds to the string overload rather
                // than back to this one.
                RecordRequest(address, reqId, body);
            }
        }

        /// <summary>
        /// Reads the whole content as a string only when tracing is on. The string overload then
        /// checks the flag again inside RecordEventToMatomo.
        /// </summary>
        public async Task RecordRequest(string address, string reqId, HttpContent data)
        {
            if (IsSuccessNetworkLogsEnabled())
            {
                string body = null;
                if (data != null)
                {
                    body = await data.ReadAsStringAsync();
                }
                RecordRequest(address, reqId, body);
            }
        }
        /// <summary>
        /// Sends reqId and url, and adds body only when it holds non-whitespace text. The empty
        /// string that CustomWebClient passes for downloads therefore produces no body property.
        /// </summary>
        public void RecordRequest(string url, string reqId, string body)
        {
            var eventParams = new Dictionary<string, dynamic>
            {
                { "reqId", reqId },
                { "url", url }
            };
            if (!string.IsNullOrWhiteSpace(body))
            {
                eventParams.Add("body", body);
            }
            RecordEventToMatomo("Http", "Request", eventParams);
        }
        public void RecordResponse(string url, string reqId, string body)
        {
            var eventParams = new Dictionary<string, dynamic>
            {
                { "reqId", reqId },
                { "url", url }
            };
            if (!string.IsNullOrWhiteSpace(body))
            {
                eventParams.Add("body", body);
            }
            RecordEventToMatomo("Http", "Response Success", eventParams);
        }

        /// <summary>
        /// Error responses reach all services through RecordErrorWebEvent regardless of the
        /// success-log setting. status is 0 when CustomWebClient got no HTTP response.
        /// </summary>
        public void RecordErrorResponse(string url, string reqId, int status, string error)
        {
            var eventParams = new Dictionary<string, dynamic>
            {
                { "reqId", reqId },
                { "status", status },
                { "url", url },
                { "error", error },
            };
            RecordErrorWebEvent("Http", "Response Error", eventParams);
        }

        public void RecordWebsocketRequest(string body, string reqId)
        {
            RecordEventToMatomo("Websocket", "Request", new Dictionary<string, dynamic> { { "reqId", reqId }, { "body", body } });
        }
        public void RecordWebsocketResponse(string body, string reqId)
        {
            RecordEventToMatomo("Websocket", "Response Success", new Dictionary<string, dynamic> { { "reqId", reqId }, { "body", body } });
        }
        public void RecordErrorWebsocketResponse(string error, string reqId)
        {
            RecordErrorWebEvent("Websocket", "Response Error", new Dictionary<string, dynamic> { { "reqId", reqId }, { "error", error } });
        }

        public void RecordLogDebug(string message)
        {
            RecordEventToMatomo("Log", "Debug", new Dictionary<string, dynamic> { { "message", message } });
        }
        public void RecordLogInfo(string message)
        {
            RecordEventToMatomo("Log", "Info", new Dictionary<string, dynamic> { { "message", message } });
        }
        public void RecordLogWarn(string message)
        {
            RecordEventToMatomo("Log", "Warning", new Dictionary<string, dynamic> { { "message", message } });
        }
        public void RecordLogError(string message)
        {
            RecordEventToMatomo("Log", "Error", new Dictionary<string, dynamic> { { "message", message } });
        }
        public void RecordLogFatal(string message)
        {
            RecordEventToMatomo("Log", "Fatal", new Dictionary<string, dynamic> { { "message", message } });
        }

        /// <summary>
        /// Sends to ServicesList.Value[0] alone, which is the Piwik service, and only when success
        /// network logs are enabled.
        /// </summary>
        private void RecordEventToMatomo(string category, string action, Dictionary<string, dynamic> data)
        {
            if (IsSuccessNetworkLogsEnabled())
            {
                ServicesList.Value[0].Value.RecordEvent(category, action, data);
            }
        }
        private void RecordErrorWebEvent(string category, string action, Dictionary<string, dynamic> data)
        {
            RecordEvent(category, action, data);
        } 

         /// <summary>
         /// Each service reloads and re-identifies in turn, and each await finishes before the next
         /// service starts.
         /// </summary>
         public async Task UpdateIdentity()
         {
             foreach (var service in ServicesList.Value)
             {
                 await service.Value.UpdateIdentity();
             }
         }

        /// <summary>
        /// A missing main window or config counts as disabled, so tracing stays off whenever GSP
        /// yields no main window.
        /// </summary>
        private bool IsSuccessNetworkLogsEnabled()
        {
            var backensterConfig = GSP.Get<IMainWindow>()?.BackensterConfig;
            return backensterConfig != null && backensterConfig.EnableSuccessNetworkLogs;
        }
    }
}
