/*
 * Downloads through CustomWebClient, asking the server to start each HTTP response at a chosen
 * byte offset so a transfer can resume.
 */
using System.Net;


namespace Evnelor.Translator.Services
{
    public class DownloadWebClient : CustomWebClient
    {
        public bool IsCanceled { get; set; }

        public bool IsPaused { get; set; }

        public long Range { get; set; }

        public DownloadWebClient() : this(0)
        {
        }

        public DownloadWebClient(long range)
        {
            Range = range;
        }

        protected override System.Net.WebRequest GetWebRequest(System.Uri address)
        {
            var request = base.GetWebRequest(address) as System.Net.HttpWebRequest;

            if (request != null)
            {
                // A single positive value requests bytes from that offset to the end, so with the
                // default Range of 0 the whole body is asked for.
                request.AddRange(Range);
            }
            return request;
        }
    }
}
