/*
 * Reads the file whole and sends it base64-encoded in a single JSON text message over a WebSocket.
 * It then reads messages one at a time, logging each to analytics under one request key. A
 * "finalResponse" ends with Success and an "error" ends with Failure. Any other message type goes
 * to progressCallback as the stage name plus an optional number. If the socket closes without
 * either, a cancelled token throws; otherwise the method returns a Failure.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.Services
{
    /// <summary>
    /// JavaScriptSerializer uses property names as JSON keys, so these lower-case names are the
    /// exact keys sent to the server.
    /// </summary>
    public class DocRequest
    {
        public string image { get; set; }
        public string from { get; set; }
        public string to { get; set; }
        public string platform { get; set; }
        public string extension { get; set; }
        public int translateLimit { get; set; }
        public string uuid { get; set; }
    }

    public class DocResponse
    {
        public string type { get; set; }
        /// <summary>
        /// Typed as object because it carries a number for a progress stage and text for the final
        /// or error message.
        /// </summary>
        public object result { get; set; }
    }

    /// <summary>
    /// Sends a document to the translation socket and waits for its final answer,
    /// "UUID/FILENAME", reporting the server's stages ("converting", "translating", ...) on the
    /// way.
    /// </summary>
    public static class TranslateDocumentClient
    {
        private static readonly JavaScriptSerializer _serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public static async Task<Result<string>> SendFileData(string filePath, string sourceCode, string targetCode, int translateLimit, Action<string, int?> progressCallback, CancellationToken cancellationToken)
        {
            string ext = Path.GetExtension(filePath);
            byte[] data = File.ReadAllBytes(filePath);
            // Base64 grows the data by a third: a 3,000-byte document becomes 4,000 characters.
            string image = Convert.ToBase64String(data);
            var reqId = CryptoHelper.GenerateKey();
            var analytics = GSP.Get<IAnalyticsService>();

            using (var webSocket = new ClientWebSocket())
            {
                var uri = new Uri(CylaniaTranslationService.SERVER_URL.Replace("http", "ws") + "/translateDocument");
                await webSocket.ConnectAsync(uri, cancellationToken);

                // extension loses its dot (".docx" becomes "docx"). uuid is null when no settings
                // service is registered.
                var request = new DocRequest
                {
                    image = image,
                    from = sourceCode,
                    to = targetCode,
                    platform = CylaniaTranslationService.PLATFORM_NAME,
                    extension = ext.Trim('.'),
                    translateLimit = translateLimit,
                    uuid = GSP.Get<ISettingsService>()?.GetAppUuid()
                };
                var requestJson = _serializer.Serialize(request);
                analytics?.RecordWebsocketRequest($"{request.from}-{request.to} {request.extension}", reqId);
                var buffer = Encoding.UTF8.GetBytes(requestJson);
                // The request goes out as one complete text message, because endOfMessage is true.
                await webSocket.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, cancellationToken);

                while (webSocket.State == WebSocketState.Open)
                {
                    // A null result means the server sent a close frame, so the loop stops.
                    var responseJson = await ReceiveMessage(webSocket, cancellationToken);
                    if (responseJson == null)
                    {
                        break;
                    }
                    analytics?.RecordWebsocketResponse(responseJson, reqId);
                    var obj = _serializer.Deserialize<DocResponse>(responseJson);
                    // Uses ?. so that a message deserializing to null is not treated as final or
                    // error, and falls through to the progress callback with a null type.
                    if (obj?.type == "finalResponse")
                    {
                        // Trim strips whitespace around the returned "UUID/FILENAME" path.
                        return Result.Success(obj.result?.ToString().Trim());
                    }
                    if (obj?.type == "error")
                    {
                        analytics?.RecordErrorWebsocketResponse(obj.result?.ToString(), reqId);
                        return Result<string>.Failure(obj.result?.ToString());
                    }
                    // A stage without a result passes null. A numeric result such as 42 passes 42.
                    progressCallback?.Invoke(obj?.type, obj?.result == null ? (int?)null : Convert.ToInt32(obj.result));
                }
            }

            // Mono's socket reports a cancel during a receive as the server closing.
            cancellationToken.ThrowIfCancellationRequested();
            // Reached when the socket closes, or leaves the Open state, before a final or error
            // message arrives.
            analytics?.RecordErrorWebsocketResponse("closed without a final response", reqId);
            return Result<string>.Failure("The document translation ended without a result");
        }

        /// <summary>
        /// Reads one whole text message; null when the server closes.
        /// </summary>
        private static async Task<string> ReceiveMessage(ClientWebSocket webSocket, CancellationToken cancellationToken)
        {
            using (var stream = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    // Reads in 4096-byte pieces until EndOfMessage. A 10,000-byte message takes
                    // three receives: 4096 + 4096 + 1808.
                    var bufferResult = new ArraySegment<byte>(new byte[4096]);
                    result = await webSocket.ReceiveAsync(bufferResult, cancellationToken);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // A close frame that arrives mid-message discards the bytes already
                        // gathered.
                        return null;
                    }
                    stream.Write(bufferResult.Array, 0, result.Count);
                } while (!result.EndOfMessage);
                // Decodes only after every piece is joined, so a multi-byte UTF-8 character split
                // across two receives stays intact.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
