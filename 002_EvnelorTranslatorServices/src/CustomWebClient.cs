/*
 * Wraps WebClient so every request carries a timeout and is traced through the analytics service.
 * Each wrapper takes a reqId, records the request, calls the matching WebClient method, records
 * the response and returns the result. A WebException is turned by
 * LogAndCreateTranslateWebException into a logged and recorded TranslateWebException that carries
 * the HTTP status and the server's error text. Other exception types pass through unconverted and
 * unrecorded. GetWebRequest copies Timeout onto each request the base class creates, so a change
 * to Timeout affects only requests made afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.Services
{
    public class CustomWebClient : WebClient
    {
        /// <summary>
        /// Milliseconds, applied to each new WebRequest in GetWebRequest. The parameterless
        /// constructor sets 15 * 1000, which is 15 seconds.
        /// </summary>
        public int Timeout { get; set; }
        
        public CustomWebClient() : this(15 * 1000) { }

        public CustomWebClient(int timeout)
        {
            this.Timeout = timeout;
        }

        public string DownloadString(string address, string reqId) //it's the sync method
        {
            try
            {
                // GSP.Get is called again for each record. A null service only skips the logging
                // and does not affect the request.
                GSP.Get<IAnalyticsService>()?.RecordRequest(address, reqId, string.Empty);
                var response = base.DownloadString(address);
                GSP.Get<IAnalyticsService>()?.RecordResponse(address, reqId, response);
                return response;
            }
            catch (WebException exception)
            {
                throw LogAndCreateTranslateWebException(address, reqId, exception);
            }
        }

        public string UploadValues(string address, string reqId, string method, NameValueCollection data, Encoding encoding)
        {
            try
            {
                GSP.Get<IAnalyticsService>()?.RecordRequest(address, reqId, data);
                // UploadValues returns raw bytes, which the caller's encoding decodes, so the
                // logged text and the returned text are the same.
                var response = encoding.GetString(base.UploadValues(address, method, data));
                GSP.Get<IAnalyticsService>()?.RecordResponse(address, reqId, response);
                return response;
            }
            catch (WebException exception)
            {
                throw LogAndCreateTranslateWebException(address, reqId, exception);
            }
        }

        public string UploadString(string address, string reqId, string data)
        {
            try
            {
                GSP.Get<IAnalyticsService>()?.RecordRequest(address, reqId, data);
                var response = base.UploadString(address, data);
                GSP.Get<IAnalyticsService>()?.RecordResponse(address, reqId, response);
                return response;
            }
            catch (WebException exception)
            {
                throw LogAndCreateTranslateWebException(address, reqId, exception);
            }
        }

        public string UploadString(Uri address, string reqId, string method, string data)
        {
            try
            {
                GSP.Get<IAnalyticsService>()?.RecordRequest(address.AbsoluteUri, reqId, data);
                var response = base.UploadString(address, method, data);
                GSP.Get<IAnalyticsService>()?.RecordResponse(address.AbsoluteUri, reqId, response);
                return response;
            }
            catch (WebException exception)
            {
                throw LogAndCreateTranslateWebException(address.AbsoluteUri, reqId, exception);
            }
        }

        public void DownloadFile(string address, string reqId, string fileName)
        {
            try
            {
                // For downloads, the logged request body is the target file name in brackets, e.g.
                // "[model.bin]".
                GSP.Get<IAnalyticsService>()?.RecordRequest(address, reqId, "[" + fileName + "]");
                base.DownloadFile(address, fileName);
                // The response logged here is empty, whereas the Uri overload logs the bracketed
                // file name again.
                GSP.Get<IAnalyticsService>()?.RecordResponse(address, reqId, string.Empty);
            }
            catch (WebException exception)
            {
                throw LogAndCreateTranslateWebException(address, reqId, exception);
            }
        }

        public void DownloadFile(Uri address, string reqId, string fileName)
        {
            try
            {
                GSP.Get<IAnalyticsService>()?.RecordRequest(address.AbsoluteUri, reqId, $"[{fileName}]");
                base.DownloadFile(address, fileName);
                GSP.Get<IAnalyticsService>()?.RecordResponse(address.AbsoluteUri, reqId, $"[{fileName}]");
            }
            catch (WebException exception)
            {
                throw LogAndCreateTranslateWebException(address.AbsoluteUri, reqId, exception);
            }
        }

        /// <summary>
        /// Only the request is recorded here. The call returns once the download has started, and
        /// with no try/catch, completion and failure are neither logged nor converted by this
        /// method.
        /// </summary>
        public void DownloadFileAsync(Uri address, string reqId, string fileName, object userToken)
        {
            GSP.Get<IAnalyticsService>()?.RecordRequest(address.AbsoluteUri, reqId, $"[{fileName}]");
            base.DownloadFileAsync(address, fileName, userToken);
        }

        public Stream OpenRead(string address, string reqId) //it's the sync method
        {
            try
            {
                GSP.Get<IAnalyticsService>()?.RecordRequest(address, reqId, string.Empty);
                var response = base.OpenRead(address);
                // Recorded as soon as the stream is open and before the caller reads any of the
                // body, so the logged response is empty.
                GSP.Get<IAnalyticsService>()?.RecordResponse(address, reqId, string.Empty);
                return response;
            }
            catch (WebException exception)
            {
                throw LogAndCreateTranslateWebException(address, reqId, exception);
            }
        }

        public byte[] DownloadData(string address, string reqId) //it's the sync method
        {
            try
            {
                GSP.Get<IAnalyticsService>()?.RecordRequest(address, reqId, string.Empty);
                var response = base.DownloadData(address);
                // The bytes are decoded as UTF-8 only for the log. The caller gets the original
                // array.
                GSP.Get<IAnalyticsService>()?.RecordResponse(address, reqId, System.Text.Encoding.UTF8.GetString(response));
                return response;
            }
            catch (WebException exception)
            {
                throw LogAndCreateTranslateWebException(address, reqId, exception);
            }
        }

        public async System.Threading.Tasks.Task<string> UploadValuesTaskAsync(string address, string reqId, string method, System.Collections.Specialized.NameValueCollection data, System.Text.Encoding encoding)
        {
            try
            {
                GSP.Get<IAnalyticsService>()?.RecordRequest(address, reqId, data);
                var result = encoding.GetString(await base.UploadValuesTaskAsync(address, method, data));
                GSP.Get<IAnalyticsService>()?.RecordResponse(address, reqId, result);
                return result;
            }
            catch (WebException exception)
            {
                throw LogAndCreateTranslateWebException(address, reqId, exception);
            }
        }

        public async System.Threading.Tasks.Task<string> DownloadStringTaskAsync(string address, string reqId)
        {
            try
            {
                GSP.Get<IAnalyticsService>()?.RecordRequest(address, reqId, string.Empty);
                var result = await base.DownloadStringTaskAsync(address);
                GSP.Get<IAnalyticsService>()?.RecordResponse(address, reqId, result);
                return result;
            }
            catch (WebException exception)
            {
                throw LogAndCreateTranslateWebException(address, reqId, exception);
            }
        }

        /// <summary>
        /// Unlike DownloadFile, raises DownloadProgressChanged while the file arrives.
        /// </summary>
        public async System.Threading.Tasks.Task DownloadFileTaskAsync(string address, string reqId, string fileName)
        {
            try
            {
                GSP.Get<IAnalyticsService>()?.RecordRequest(address, reqId, $"[{fileName}]");
                await base.DownloadFileTaskAsync(address, fileName);
                GSP.Get<IAnalyticsService>()?.RecordResponse(address, reqId, $"[{fileName}]");
            }
            catch (WebException exception)
            {
                throw LogAndCreateTranslateWebException(address, reqId, exception);
            }
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var wr = base.GetWebRequest(address);
            // The null check leaves a null request untouched instead of throwing here.
            if (wr != null)
            {
                wr.Timeout = this.Timeout;
            }

            return wr;
        }

        /// <summary>
        /// Builds the exception the wrappers throw. status starts at 0 and error at the exception
        /// message, and both are replaced when the server sent a response. For example, a 403 with
        /// body {"err":"limit"} gives status 403 and error "limit", while a timeout with no
        /// response gives status 0 and the WebException message. The warning is logged and the
        /// error response recorded before the new exception is returned.
        /// </summary>
        public Common.TranslateWebException LogAndCreateTranslateWebException(string address, string reqId, WebException ex)
        {
            var status = 0;
            var error = ex.Message;
            var res = ex.Response;

            if (res != null)
            {
                // Non-HTTP responses, such as those for file or FTP URIs, keep status 0 but can
                // still supply error text.
                if (res is HttpWebResponse)
                {
                    status = (int)((HttpWebResponse)res).StatusCode;
                }

                string err_client;
                if (TryGetErrorText(res, out err_client))
                {
                    error = err_client;
                }
            }

            Logger.Log.Warn(ex.Message, ex);
            GSP.Get<IAnalyticsService>()?.RecordErrorResponse(address, reqId, status, error);

            return new Common.TranslateWebException(ex, address, error, status);
        }

        /// <summary>
        /// Reads the error body as UTF-8 and prefers its JSON "err" value. A body that parses as a
        /// JSON object without "err" is returned whole. Any failure is swallowed and returns false,
        /// including a body that is not valid JSON, such as plain text, so the caller keeps the
        /// WebException message. Empty or whitespace bodies also return false.
        /// </summary>
        private bool TryGetErrorText(WebResponse errorResponse, out string error)
        {
            error = null;
            if (errorResponse == null) return false;
            try
            {
                // Try to get response stream
                using (Stream end = errorResponse.GetResponseStream())
                {
                    if (end != null)
                    {
                        // Try to read body as string
                        StreamReader reader = new StreamReader(end, Encoding.GetEncoding("utf-8"));
                        // The response stream is read to the end here and then disposed by the
                        // using block, so it cannot be read again afterwards.
                        string body = reader.ReadToEnd();
                        if (!string.IsNullOrWhiteSpace(body))
                        {
                            // Try to parse as json
                            JavaScriptSerializer serializer = new JavaScriptSerializer();
                            Dictionary<string,object> obj = serializer.Deserialize<Dictionary<string,object>>(body);
                            if (obj != null && obj.ContainsKey("err"))
                            {
                                error = obj["err"]?.ToString();
                                return true;
                            }
                            else
                            {
                                error = body;
                                return true;
                            }
                        }
                    }
                }
            } catch { }
            return false;
        }
    }
}
