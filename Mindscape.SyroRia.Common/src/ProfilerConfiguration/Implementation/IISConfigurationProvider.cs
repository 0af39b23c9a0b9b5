/*
 * Manages profiling of IIS application pools, with one configuration per pool name.
 * LoadConfigurationData reloads the settings store and builds a model for every pool that IIS
 * lists, filling each from its stored values. GetAllConfigurations returns that cached list until
 * the next load. Enable writes the profiler variables into the pool's environmentVariables
 * collection through ChangeEnvironment, and only after that commit succeeds does it record the
 * configuration and its enabled flag in the store. Disable clears the variables the same way and
 * then stores the flag. Suspend and Resume touch only the store, and Restart recycles the pool so
 * new workers start with the current environment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elrolix.ConfigurationUtil.IIS;
using Microsoft.Web.Administration;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.SyroRia.Common.Utilities;

namespace Mindscape.SyroRia.Common.ProfilerConfiguration.Implementation
{
    /// <summary>
    /// Each IIS application pool is a configuration, named by the pool. Enabling writes the
    /// profiler variables into the pool's environment and records the pool in the settings store;
    /// disabling removes them. The change reaches the worker processes when the pool restarts.
    /// </summary>
    public class IISConfigurationProvider : ConfigurationProviderBase
    {
        private readonly IAgentSettingsStore _agentSettingsStore;
        private readonly IAgentConfiguration _agentConfiguration;
        /// <summary>
        /// Replaced as a whole by each LoadConfigurationData call. It holds an empty list until the
        /// first load, so GetAllConfigurations called before then returns no configurations.
        /// </summary>
        private IList<IProfilerConfiguration> _configurations = new List<IProfilerConfiguration>();

        public IISConfigurationProvider(IAgentSettingsStore agentSettingsStore, IAgentConfiguration agentConfiguration, Version agentVersion)
            : base(agentVersion)
        {
            _agentSettingsStore = agentSettingsStore;
            _agentConfiguration = agentConfiguration;
        }

        /// <summary>
        /// True when this machine has an IIS configuration to read.
        /// </summary>
        public static bool IsAvailable()
        {
            // Any failure to open or read the IIS configuration lands in the catch. The caller
            // gets false instead of an exception.
            try
            {
                using (var serverManager = new ServerManager())
                {
                    return serverManager.ApplicationPools != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override void LoadConfigurationData()
        {
            // Reloaded first so each pool reads the current stored state rather than values kept
            // from an earlier load.
            _agentSettingsStore.Reload();
            using (var serverManager = new ServerManager())
            {
                // Every pool IIS lists appears, stored or not. If the store returns null for a
                // pool, LoadFrom leaves the constructor defaults: not enabled and one-of-one
                // simple sampling.
                _configurations = serverManager.ApplicationPools.Select(pool =>
                {
                    var configuration = new ProfilerConfigurationModel(pool.Name);
                    configuration.LoadFrom(_agentSettingsStore.GetConfiguration(ProcessType.IIS, pool.Name));
                    // The cast makes ToList produce a list of the interface type, which the field
                    // requires.
                    return (IProfilerConfiguration)configuration;
                }).ToList();
            }
        }

        public override IList<IProfilerConfiguration> GetAllConfigurations()
        {
            return _configurations;
        }

        /// <summary>
        /// A profiler path that cannot be found is left out; the pool's other variables are set.
        /// </summary>
        public override bool Enable(IProfilerConfiguration configuration)
        {
            // The Cor and CoreClr variants get the same values. DebugMode selects the log level
            // Everything or Nothing. StartupPeriod is written as decimal text, so 30 becomes "30".
            var variables = new Dictionary<string, string>
            {
                [CorEnableProfilingKeyName] = "1",
                [CorProfilerKeyName] = CorProfilerValue,
                [CoreClrEnableProfilingKeyName] = "1",
                [CoreClrProfilerKeyName] = CorProfilerValue,
                [ProfilerCompatibilityKeyName] = ProfilerCompatibilityValue,
                [ProfilerDebugLogLevelKeyName] = configuration.DebugMode ? "Everything" : "Nothing",
                [ProfilerStartupPeriodKeyName] = configuration.StartupPeriod.ToString(),
                [ProfilerUseMulticastKeyName] = "1",
                [ProfilerNetworkModeKeyName] = _agentConfiguration.NetworkTransmissionMode.ToString(),
                [ProfilerFileIPCFolderKeyName] = _agentConfiguration.ProfilerCommandStreamFilePath
            };
            // Each lookup may return null. A found path is written to both the Cor and CoreClr key
            // of its bitness, so a worker of either bitness can find it.
            var x86Path = ProfilerLocator.DiscoverLatestProfilerX86DllPath(configuration.DebugMode);
            var x64Path = ProfilerLocator.DiscoverLatestProfilerX64DllPath(configuration.DebugMode);
            if (x86Path != null)
                variables[CorProfilerPath32KeyName] = variables[CoreClrProfilerPath32KeyName] = x86Path;
            if (x64Path != null)
                variables[CorProfilerPath64KeyName] = variables[CoreClrProfilerPath64KeyName] = x64Path;
            // The blacklist variable is added only when the key normalizes. The normalized value
            // is discarded, and the path is built from the key as configured.
            if (ApiKeyValidation.TryNormalize(configuration.ApiKey, out _))
                variables[ProfilerBlacklistKeyName] = BlacklistUtils.GetBlacklistFilePath(_agentConfiguration, configuration.ApiKey);

            // The environment is committed before the store is touched, so a missing pool returns
            // false and leaves the store unchanged.
            if (!ChangeEnvironment(configuration.Identifier, variables))
                return false;

            // SaveChanges below persists both this configuration and the enabled flag.
            _agentSettingsStore.SetConfiguration(ProcessType.IIS, configuration);
            _agentSettingsStore.SetEnabled(ProcessType.IIS, configuration.Identifier, true);
            _agentSettingsStore.SaveChanges();
            return true;
        }

        public override bool Disable(IProfilerConfiguration configuration)
        {
            // An empty dictionary makes ChangeEnvironment strip the profiler variables and set
            // nothing new.
            if (!ChangeEnvironment(configuration.Identifier, new Dictionary<string, string>()))
                return false;

            _agentSettingsStore.SetEnabled(ProcessType.IIS, configuration.Identifier, false);
            _agentSettingsStore.SaveChanges();
            return true;
        }

        public override bool Suspend(IProfilerConfiguration configuration)
        {
            // Suspend and Resume change only the stored suspended flag and leave the pool's
            // environment alone. Both always return true.
            _agentSettingsStore.SetSuspendedStatus(ProcessType.IIS, configuration.Identifier, true);
            return true;
        }

        public override bool Resume(IProfilerConfiguration configuration)
        {
            _agentSettingsStore.SetSuspendedStatus(ProcessType.IIS, configuration.Identifier, false);
            return true;
        }

        /// <summary>
        /// Recycles the pool; true when it runs again.
        /// </summary>
        public override bool Restart(IProfilerConfiguration configuration)
        {
            using (var serverManager = new ServerManager())
            {
                // For an unknown pool, ?. yields null, which matches neither state, so Restart
                // returns false.
                var state = serverManager.ApplicationPools[configuration.Identifier]?.Recycle();
                return state == ObjectState.Started || state == ObjectState.Starting;
            }
        }

        /// <summary>
        /// Removes every profiler variable from the pool's environment, the way IISApplicationManager
        /// does, then sets the given ones; false when there is no such pool.
        /// </summary>
        private static bool ChangeEnvironment(string poolName, IDictionary<string, string> variables)
        {
            using (var serverManager = new ServerManager())
            {
                var pool = serverManager.ApplicationPools[poolName];
                if (pool == null)
                    return false;

                // Stripping before setting means values from an earlier enable do not survive. For
                // example, an old profiler path that is no longer found is not left behind. The
                // file IPC folder variable is deleted on its own, in addition to the others.
                var environment = pool.GetCollection("environmentVariables");
                IISApplicationManager.RemoveProfilerEnvironment(environment, removeStartupHook: false);
                IISApplicationManager.DeleteEnvironmentVariable(environment, ProfilerFileIPCFolderKeyName);
                foreach (var variable in variables)
                {
                    IISApplicationManager.SetEnvironmentVariable(environment, variable.Key, variable.Value);
                }

                // Nothing reaches IIS until CommitChanges. An exception before this line leaves
                // the pool's stored configuration as it was.
                serverManager.CommitChanges();
                return true;
            }
        }
    }
}
