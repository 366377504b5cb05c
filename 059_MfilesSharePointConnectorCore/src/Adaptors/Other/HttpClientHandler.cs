/*
 * Synchronous IHttpHandler that sends every request through one HttpClient created per instance.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace Mfiles.SharePoint.Connector.Core.Adaptors.Other
{
    public class HttpClientHandler : IHttpHandler
    {
        private HttpClient _client = null;
        public HttpResponseMessage Send(HttpRequestMessage request)
        {
            // Blocks the calling thread on SendAsync until the response arrives; exceptions
            // surface wrapped in AggregateException.
            return _client.SendAsync(request).Result;
        }

        public HttpClientHandler()
        {
            _client = new HttpClient();
        }
    }
}
