/*
 * Builds an agent configuration from app settings and an optional key, picking the Azure version
 * when running in Azure.
 */
using System.Collections.Specialized;

namespace Mindscape.SyroRia.Common
{
    public static class ConfigurationFactory
    {
        public static IAgentConfiguration GetAgentConfiguration(NameValueCollection appSettings, string elrolixClientApiKey = null)
        {
            if(AzureConfigurationHelper.InAzure)
            {
                return new AzureConfiguration(appSettings, elrolixClientApiKey);
            }

            // Any other host gets the default version, built from the same two arguments.
            return new AgentConfiguration(appSettings, elrolixClientApiKey);
        }
    }
}
