/*
 * Supplies an HttpClient through GetClient; whether it is shared or new is left to
 * implementations.
 */
using System.Net.Http;

namespace Mindscape.SyroRia.Services
{
    public interface IHttpClientFactory
    {
        HttpClient GetClient();
    }
}
