/*
 * A WebClient that gives each request it creates the client's Timeout, in milliseconds; the
 * parameterless constructor uses 15000.
 */
using System;
using System.Net;

namespace Evnelor.Translator.Services
{
    public class CustomWebClient : WebClient
    {
        public int Timeout { get; set; }

        public CustomWebClient()
            : this(15000) { }

        public CustomWebClient(int timeout)
        {
            this.Timeout = timeout;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var req = base.GetWebRequest(address);
            if (req != null)
            {
                // The value is copied onto each new request, so changing Timeout affects only
                // requests made afterwards.
                req.Timeout = Timeout;
            }
            return req;
        }
    }
}
