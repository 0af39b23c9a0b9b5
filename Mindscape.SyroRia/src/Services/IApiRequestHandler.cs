/*
 * Generic call that takes request data, an API key, an endpoint and a method string, and returns a
 * typed response.
 */
namespace Mindscape.SyroRia.Services
{
    public interface IApiRequestHandler
    {
        TResponse Execute<TRequest, TResponse>(TRequest requestData, string apiKey, string apiEndpoint, string method);
    }
}
