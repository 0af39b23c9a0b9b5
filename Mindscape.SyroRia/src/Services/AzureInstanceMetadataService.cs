/*
 * Fetches VM instance metadata as JSON from an HTTP endpoint and caches it. LoadInfo sends a GET
 * with a "Metadata: true" header to the configured base address and blocks on the response. It
 * then picks fields out by JSON path into a new InstanceMetadata, which replaces the cache only
 * once every field is read. GetInfo returns the cache, which stays null until a LoadInfo call
 * completes. Errors in LoadInfo propagate to its caller and leave the previous cache in place.
 */
using Mindscape.SyroRia.Common.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Mindscape.SyroRia.Trace;

namespace Mindscape.SyroRia.Services
{
  public class AzureInstanceMetadataService : IInstanceMetadataService, ITagPairSource
  {
    private InstanceMetadata _azureInstanceData;
    private Uri _baseAddress;
    private ILogger _logger;
    private IHttpClientFactory _httpFactory;

    public AzureInstanceMetadataService(IHttpClientFactory httpFactory, Uri baseAddress, ILogger logger)
    {
      this._baseAddress = baseAddress;
      this._logger = logger;
      this._httpFactory = httpFactory;
    }

    public InstanceMetadata GetInfo()
    {
      return _azureInstanceData;
    }

    public void LoadInfo()
    {
      InstanceMetadata newInfo = new InstanceMetadata();

      using (var client = _httpFactory.GetClient())
      {
        // Two seconds is the limit. A timeout surfaces from the blocking Result wait below as an
        // exception that LoadInfo does not catch.
        client.Timeout = TimeSpan.FromMilliseconds(2 * 1000);
        // The request carries no URI of its own, so HttpClient sends it to BaseAddress, which must
        // therefore be the full metadata URL.
        var request = new HttpRequestMessage();
        client.BaseAddress = _baseAddress;
        _logger.LogDebug(string.Format("Making HTTP GET to {0}", _baseAddress));
        request.Headers.Add("Metadata", "true");
        var responseTask = client.SendAsync(request);
        var response = responseTask.Result;
        var serializer = new JsonSerializer();

        using (Stream responseStream = response.Content.ReadAsStreamAsync().Result)
        using (JsonReader jsonReader = new JsonTextReader(new StreamReader(responseStream)))
        {
          _logger.LogDebug("Going to deserialise Azure data");
          var result = serializer.Deserialize<JObject>(jsonReader);

          _logger.LogDebug("Going to load Azure metadata");
          // A missing token gives null through ?. instead of throwing. The [0] indexes read only
          // the first network interface and its first IPv4 address.
          newInfo.InstanceId = result.SelectToken("compute.vmId")?.ToString();
          newInfo.Name = result.SelectToken("compute.name")?.ToString();
          newInfo.PublicIpAddress = result.SelectToken("network.interface[0].ipv4.ipAddress[0].publicIpAddress")?.ToString();
          newInfo.PrivateIpAddress = result.SelectToken("network.interface[0].ipv4.ipAddress[0].privateIpAddress")?.ToString();
          newInfo.Location = result.SelectToken("compute.location")?.ToString();
          newInfo.ResourceGroupName = result.SelectToken("compute.resourceGroupName")?.ToString();

          _logger.LogDebug("Loaded Azure metadata");

          // Assigning last means a partly filled object never becomes visible through GetInfo.
          _azureInstanceData = newInfo;
        }
      }

    }

    public IDictionary<string, string> GetTagPairs(int processId)
    {
      // This covers GetInfo returning null before any successful load, giving an empty dictionary.
      return GetInfo()?.GetTagPairs(processId) ?? new Dictionary<string, string>();
    }
  }

}
