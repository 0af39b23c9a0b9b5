using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common.ProfilerConfiguration.Implementation;
using Mindscape.SyroRia.Common.Providers;

namespace Mindscape.SyroRia.Common.ProfilerConfiguration.Azure
{
    /// <summary>
    /// In Azure App Service the one IIS application is the site (WEBSITE_SITE_NAME). The agent's
    /// registration writes the profiler variables into the site extension's transform itself, so
    /// enabling records the site in the settings store, under IIS.
    /// </summary>
    public class AzureAppServiceConfigurationProvider : ConfigurationProviderBase
    {
        private readonly IAgentSettingsStore _agentSettingsStore;
        private IList<IProfilerConfiguration> _configurations = new List<IProfilerConfiguration>();

        public AzureAppServiceConfigurationProvider(IAgentSettingsStore agentSettingsStore, Version agentVersion)
            : base(agentVersion, inAzure: true)
        {
            _agentSettingsStore = agentSettingsStore;
        }

        /// <summary>
        /// App Service sites are not restarted from here, which is why Restart always returns
        /// false.
        /// </summary>
        public override bool SupportsRestart => false;

        public override void LoadConfigurationData()
        {
            // Outside App Service WEBSITE_SITE_NAME is unset, so the identifier is null.
            var site = new ProfilerConfigurationModel(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME"));
            site.LoadFrom(_agentSettingsStore.GetConfiguration(ProcessType.IIS, site.Identifier));
            // The list is replaced rather than appended to, so reloading never lists the site
            // twice.
            _configurations = new List<IProfilerConfiguration> { site };
        }

        public override IList<IProfilerConfiguration> GetAllConfigurations()
        {
            return _configurations;
        }

        public override bool Enable(IProfilerConfiguration configuration)
        {
            // Only the settings store is written here; the site's environment is not touched,
            // unlike in the IIS provider.
            _agentSettingsStore.SetConfiguration(ProcessType.IIS, configuration);
            _agentSettingsStore.SetEnabled(ProcessType.IIS, configuration.Identifier, true);
            return true;
        }

        public override bool Disable(IProfilerConfiguration configuration)
        {
            _agentSettingsStore.SetEnabled(ProcessType.IIS, configuration.Identifier, false);
            return true;
        }

        public override bool Suspend(IProfilerConfiguration configuration)
        {
            // Only the stored suspended flag changes.
            _agentSettingsStore.SetSuspendedStatus(ProcessType.IIS, configuration.Identifier, true);
            return true;
        }

        public override bool Resume(IProfilerConfiguration configuration)
        {
            _agentSettingsStore.SetSuspendedStatus(ProcessType.IIS, configuration.Identifier, false);
            return true;
        }

        public override bool Restart(IProfilerConfiguration configuration)
        {
            return false;
        }
    }
}
