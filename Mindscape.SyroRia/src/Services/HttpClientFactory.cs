/*
 * Hands out a new HttpClient on every call; callers own and dispose each one.
 */
using System.Net.Http;

namespace Mindscape.SyroRia.Services
{
  public interface IHttpClientFactory
  {
    HttpClient GetClient();
  }

  public class HttpClientFactory : IHttpClientFactory
  {
    public HttpClient GetClient()
    {
      return new HttpClient();
    }
  }
}
