using Mindscape.SyroRia.Common.Logging;
using Newtonsoft.Json;
using System.IO;
using System.Net;

namespace Mindscape.SyroRia.Services.Messaging
{
  /// <summary>
  /// Handles internal API calls
  /// </summary>
  public class ApiRequestHandler : IApiRequestHandler
  {
    private readonly ILogger _logger;

    /// <summary>
    /// Initializes a new instance of <see cref="ApiRequestHandler"/>
    /// </summary>
    /// <param name="logger"></param>
    public ApiRequestHandler(ILogger logger)
    {
      _logger = logger;
    }

    /// <summary>
    /// Executes a request to the specified API endpoint
    /// </summary>
    /// <typeparam name="TRequest"></typeparam>
    /// <typeparam name="TResponse"></typeparam>
    /// <param name="requestData"></param>
    /// <param name="apiKey"></param>
    /// <param name="apiEndpoint"></param>
    /// <param name="method"></param>
    /// <returns></returns>
    public TResponse Execute<TRequest, TResponse>(TRequest requestData, string apiKey, string apiEndpoint, string method)
    {
      var httpRequest = WebRequest.Create(apiEndpoint);
      var dataString = JsonConvert.SerializeObject(requestData);

      _logger.LogDebug($"Sending {method} request to {apiEndpoint}");
      // The full serialized request body is logged at debug level.
      _logger.LogDebug($"Request body: {dataString}");
      // The key is masked in the log; only the request body and endpoint are written out.
      _logger.LogDebug("x-apikey: ***");

      httpRequest.Method = method;
      httpRequest.ContentType = "application/json";
      httpRequest.Headers.Add("x-apikey", apiKey);
      
      // The body must be fully written and the stream closed before GetResponse is called, or the
      // request is not sent complete.
      using (var httpStreamWriter = new StreamWriter(httpRequest.GetRequestStream()))
      {
        httpStreamWriter.Write(dataString);
        httpStreamWriter.Close();
      }

      // A non-success HTTP status makes GetResponse throw a WebException, so this method returns
      // only for success responses and otherwise lets the exception reach the caller.
      using (var httpResponse = httpRequest.GetResponse() as HttpWebResponse)
      {
        using (var httpStreamReader = new StreamReader(httpResponse.GetResponseStream()))
        {
          var responseContent = httpStreamReader.ReadToEnd();
          _logger.LogDebug($"Response body: {responseContent}");

          // An empty response body deserializes to the default of TResponse rather than throwing.
          var response = JsonConvert.DeserializeObject<TResponse>(responseContent);
          return response;
        }
      }
    }
  }
}
