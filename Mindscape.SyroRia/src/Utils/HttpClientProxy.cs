/*
 * Forwards POST calls to the wrapped HttpClient unchanged, putting it behind IHttpClientProxy; the
 * proxy never disposes the client, which stays with its creator.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Mindscape.SyroRia.Utils
{
    public class HttpClientProxy : IHttpClientProxy
    {
        private readonly HttpClient _httpClient;

        public HttpClientProxy(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content, CancellationToken cancellationToken)
        {
            return _httpClient.PostAsync(requestUri, content, cancellationToken);
        }
    }
}
