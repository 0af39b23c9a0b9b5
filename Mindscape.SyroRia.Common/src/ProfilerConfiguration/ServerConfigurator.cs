/*
 * Routes profiler operations to one configuration provider per process type, chosen once in the
 * constructor. Reads go through GetProvider, which loads a provider's data on first use and again
 * whenever reload is true. Operations go through Run, which checks the matching Supports flag,
 * calls the provider and logs the outcome at debug level. A type without a provider gets null from
 * the reads and false from every operation and Supports query.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.ProfilerConfiguration.Azure;
using Mindscape.SyroRia.Common.ProfilerConfiguration.Implementation;
using Mindscape.SyroRia.Common.Providers;

namespace Mindscape.SyroRia.Common.ProfilerConfiguration
{
    /// <summary>
    /// Routes each process type to its provider: .NET Core always; IIS through the site provider
    /// in Azure, else through the application pools when this machine has IIS. A type without a
    /// provider cannot be profiled. Each provider loads its data on first use and again when asked
    /// to reload.
    /// </summary>
    public class ServerConfigurator : IServerConfigurator
    {
        private readonly ILogger _logger;
        private readonly Dictionary<ProcessType, IConfigurationProvider> _providers = new Dictionary<ProcessType, IConfigurationProvider>();
        /// <summary>
        /// A type is added on its first plain GetProvider call. HashSet.Add returning true is what
        /// triggers that first load.
        /// </summary>
        private readonly HashSet<ProcessType> _loaded = new HashSet<ProcessType>();

        public ServerConfigurator(ILogger logger, IAgentSettingsStore agentSettingsStore, IAgentConfiguration agentConfiguration, Version agentVersion, bool inAzure)
        {
            _logger = logger;
            _providers[ProcessType.DotNetCore] = new DotNetCoreConfigurationProvider(agentSettingsStore, agentVersion, inAzure);
            // In Azure, IIS gets the site provider without checking IsAvailable. Elsewhere, IIS
            // gets no provider if its configuration cannot be read at construction, and this is
            // not checked again later.
            if (inAzure)
            {
                _providers[ProcessType.IIS] = new AzureAppServiceConfigurationProvider(agentSettingsStore, agentVersion);
            }
            else if (IISConfigurationProvider.IsAvailable())
            {
                _providers[ProcessType.IIS] = new IISConfigurationProvider(agentSettingsStore, agentConfiguration, agentVersion);
            }
        }

        public bool CanProfile(ProcessType processType)
        {
            return _providers.ContainsKey(processType);
        }

        /// <summary>
        /// Null for a type that cannot be profiled.
        /// </summary>
        public IList<IProfilerConfiguration> GetConfigurations(ProcessType processType, bool reload = false)
        {
            return GetProvider(processType, reload)?.GetAllConfigurations();
        }

        public IProfilerConfiguration GetConfiguration(ProcessType processType, string identifier, bool reload = false)
        {
            return GetProvider(processType, reload)?.GetConfiguration(identifier);
        }

        /// <summary>
        /// Enable and the other operations skip GetProvider, so they never trigger a load of
        /// provider data.
        /// </summary>
        public bool Enable(ProcessType processType, IProfilerConfiguration configuration)
        {
            return Run(processType, configuration, SupportsEnableDisable(processType), p => p.Enable(configuration), "Enable");
        }

        public bool Disable(ProcessType processType, IProfilerConfiguration configuration)
        {
            return Run(processType, configuration, SupportsEnableDisable(processType), p => p.Disable(configuration), "Disable");
        }

        public bool Restart(ProcessType processType, IProfilerConfiguration configuration)
        {
            return Run(processType, configuration, SupportsRestart(processType), p => p.Restart(configuration), "Restart");
        }

        public bool Suspend(ProcessType processType, IProfilerConfiguration configuration)
        {
            return Run(processType, configuration, SupportsSuspendResume(processType), p => p.Suspend(configuration), "Suspend");
        }

        public bool Resume(ProcessType processType, IProfilerConfiguration configuration)
        {
            return Run(processType, configuration, SupportsSuspendResume(processType), p => p.Resume(configuration), "Resume");
        }

        public bool SupportsEnableDisable(ProcessType processType)
        {
            // CanProfile is checked first so the dictionary indexer, which throws
            // KeyNotFoundException for a missing key, is never reached for an unknown type.
            return CanProfile(processType) && _providers[processType].SupportsEnableDisable;
        }

        public bool SupportsSuspendResume(ProcessType processType)
        {
            return CanProfile(processType) && _providers[processType].SupportsSuspendResume;
        }

        public bool SupportsRestart(ProcessType processType)
        {
            return CanProfile(processType) && _providers[processType].SupportsRestart;
        }

        private IConfigurationProvider GetProvider(ProcessType processType, bool reload)
        {
            if (!_providers.TryGetValue(processType, out var provider))
            {
                return null;
            }

            // Order matters here. When reload is true, Add is skipped. A type reloaded before its
            // first plain read is therefore added on that later read and loaded once more.
            if (reload || _loaded.Add(processType))
            {
                provider.LoadConfigurationData();
            }

            return provider;
        }

        /// <summary>
        /// The supported flag is worked out by the caller. When it is false, the operation is not
        /// run and nothing is logged.
        /// </summary>
        private bool Run(ProcessType processType, IProfilerConfiguration configuration, bool supported, Func<IConfigurationProvider, bool> operation, string name)
        {
            if (!supported)
            {
                return false;
            }

            var result = operation(_providers[processType]);
            // Produces a line such as "Enable IIS DefaultAppPool: True".
            _logger.LogDebug($"{name} {processType} {configuration.Identifier}: {result}");
            return result;
        }
    }
}
