/*
 * Abstracts one cancellable HTTP POST of content to a URI, which yields a task of the response
 * message.
 */
namespace Mindscape.SyroRia.Utils
{
  using System.Net.Http;
  using System.Threading;
  using System.Threading.Tasks;

  public interface IHttpClientProxy
  {
    Task<HttpResponseMessage> PostAsync( string requestUri, HttpContent content, CancellationToken cancellationToken );
  }
}
