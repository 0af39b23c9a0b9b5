/*
 * Builds instance metadata for an App Service host from its environment variables, reading them
 * again on every GetInfo call rather than caching.
 */
using System;
using System.Collections.Generic;
using Mindscape.SyroRia.Trace;

namespace Mindscape.SyroRia.Services
{
  /// <summary>
  /// Tries to get metadata from variables provided by Azure App Services: https://docs.microsoft.com/en-us/azure/app-service/app-service-environment-variables
  /// </summary>
  public class AzureAppServiceMetadataService : IInstanceMetadataService, ITagPairSource
  {
    /// <summary>
    /// Nothing is cached, so there is no work to do ahead of GetInfo.
    /// </summary>
    public void LoadInfo()
    {
      return;
    }

    public InstanceMetadata GetInfo()
    {
      // An unset variable leaves its property null, and PublicIpAddress is never set here.
      return new InstanceMetadata()
      {
        InstanceId = Environment.GetEnvironmentVariable("WEBSITE_INSTANCE_ID"),
        Name = Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME"),
        Location = Environment.GetEnvironmentVariable("REGION_NAME"),
        PrivateIpAddress = Environment.GetEnvironmentVariable("LOCAL_ADDR"),
      };
    }

    public IDictionary<string, string> GetTagPairs(int processId)
    {
      return GetInfo().GetTagPairs(processId);
    }
  }
}
