/*
 * Adds a stored access key as an X-Coop-Key header to outgoing HTTP requests bound for one host,
 * then passes every request on to a standard HttpClientHandler.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EnderalCoopLauncher
{
    // Attaches the caller's own key to our artificer requests and nothing else.
    internal class AccessKeyHandler : DelegatingHandler
    {
        /// <summary>
        /// Static and read on each send, so a new value applies to every later request through any
        /// instance.
        /// </summary>
        public static string Key;

        public AccessKeyHandler()
            : base(new HttpClientHandler())
        {
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage a_request, CancellationToken a_token)
        {
            // A null or empty key, or any other host, sends the request unchanged.
            if (!string.IsNullOrEmpty(Key) && a_request.RequestUri.Host == "artificer-api.example")
            {
                // Headers.Add appends rather than replaces, so removing first keeps a single
                // header value when a request is resent.
                a_request.Headers.Remove("X-Coop-Key");
                a_request.Headers.Add("X-Coop-Key", Key);
            }
            return base.SendAsync(a_request, a_token);
        }
    }
}
