/*
 * Extends WebClient so every request gets a timeout, five seconds unless TimeOut is changed, and
 * GET requests can be sent as HEAD to fetch only headers.
 */
namespace SYDALIX.Common
{
    using System;
    using System.Net;

    internal class CustomWebClient : WebClient
    {
        public static readonly TimeSpan DEFAULT_TIMEOUT = TimeSpan.FromSeconds(5.0);

        public CustomWebClient()
        {
            this.TimeOut = DEFAULT_TIMEOUT;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            // Only GET is rewritten; requests using any other method keep it even when HeadOnly is
            // set.
            if (this.HeadOnly && (request.Method == "GET"))
            {
                request.Method = "HEAD";
            }
            request.Timeout = (int) this.TimeOut.TotalMilliseconds;
            return request;
        }

        public bool HeadOnly { get; set; }

        public TimeSpan TimeOut { get; set; }
    }
}
