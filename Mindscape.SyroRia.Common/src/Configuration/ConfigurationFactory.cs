using System.Collections.Specialized;
using Mindscape.SyroRia.Common.Configuration.Impl;
using Mindscape.SyroRia.Common.Configuration.Overrides;

namespace Mindscape.SyroRia.Common.Configuration
{
    public class ConfigurationFactory
    {
        /// <summary>
        /// The order of sources sets precedence, lowest first: app settings, then Azure defaults,
        /// then Elrolix_ environment variables.
        /// </summary>
        public static IAgentConfiguration GetAgentConfiguration(NameValueCollection appSettings, string elrolixClientApiKey = null)
        {
            var builder = new AgentConfigurationBuilder(new EnvironmentWrapper())
                .AddSettings(appSettings);

            if (AzureConfigurationHelper.InAzure)
                builder = builder.AddAzure();

            builder = builder
                .AddEnvironmentVariables("Elrolix_")
                .AddApiKey(elrolixClientApiKey);

            return builder.Build();
        }
    }
}
