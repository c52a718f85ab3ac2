/*
 * A WebClient that asks each HTTP request to start at byte offset Range, so a download can resume
 * from a partial file; IsCanceled and IsPaused are plain flags.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Evnelor.Translator.Services
{
    public class DownloadWebClient : WebClient
    {
        public bool IsCanceled { get; set; }
        public bool IsPaused { get; set; }
        public long Range { get; set; }

        public DownloadWebClient()
            : this(0) { }

        public DownloadWebClient(long range)
        {
            this.Range = range;
        }

		protected override WebRequest GetWebRequest(Uri address)
		{
            var req = base.GetWebRequest(address) as HttpWebRequest;
            if (req != null)
            {
                // AddRange with one value requests bytes from Range to the end; the default 0 asks
                // for the whole resource.
                req.AddRange(Range);
            }
			return req;
		}
	}
}
