/*
 * Supplies agent configuration for Azure: it passes the settings and optional API key to the base
 * class, never runs as a service, and logs the instance ACU as well.
 */
using Mindscape.SyroRia.Common.Logging;
using System.Collections.Specialized;

namespace Mindscape.SyroRia.Common
{
  public class AzureConfiguration : AgentConfiguration
  {
    public AzureConfiguration(NameValueCollection appSettings, string elrolixClientApiKey = null)
      : base(appSettings, elrolixClientApiKey)
    {
    }

    public override bool RunAsService => false;

    public override void LogConfiguration(ILogger logger)
    {
      // Base settings are logged first, so InstanceACU follows them.
      base.LogConfiguration(logger);
      var instanceAcu = AzureConfigurationHelper.DetermineInstanceACU();
      logger.LogDebug($"InstanceACU: {instanceAcu}");
    }
  }
}
