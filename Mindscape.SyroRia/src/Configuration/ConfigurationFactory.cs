/*
 * Picks the configuration class from the environment: the Azure subclass when both Azure site
 * variables are non-empty, otherwise the plain one. Both read the application's appSettings, and
 * each call builds a new instance.
 */
using System;
using System.Configuration;
using Mindscape.SyroRia.Common;

namespace Mindscape.SyroRia.Configuration
{
    public static class ConfigurationFactory
    {
        public static IAgentConfiguration GetAgentConfiguration()
        {
            IAgentConfiguration agentConfiguration;

            if (InAzure)
            {
                agentConfiguration = new AzureConfiguration(ConfigurationManager.AppSettings);
            }
            else
            {
                agentConfiguration = new AgentConfiguration(ConfigurationManager.AppSettings);
            }

            return agentConfiguration;
        }

        /// <summary>
        /// Evaluated once, when the class initializes; as a writable public field it can be changed
        /// before GetAgentConfiguration is called.
        /// </summary>
        public static bool InAzure = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME"))
            && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_INSTANCE_ID"));
    }
}
