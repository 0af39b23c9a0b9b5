using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common.Providers;

namespace Mindscape.SyroRia.Common.ProfilerConfiguration.Implementation
{
    /// <summary>
    /// .NET Core applications are profiled through environment variables their owner sets (the
    /// instructions window shows them), so enabling one records it in the settings store, which
    /// the agent reads. Suspend and resume are stored too; a restart is up to the owner.
    /// </summary>
    public class DotNetCoreConfigurationProvider : ConfigurationProviderBase
    {
        private readonly IAgentSettingsStore _agentSettingsStore;
        private IList<IProfilerConfiguration> _configurations = new List<IProfilerConfiguration>();

        public DotNetCoreConfigurationProvider(IAgentSettingsStore agentSettingsStore, Version agentVersion, bool inAzure = false)
            : base(agentVersion, inAzure)
        {
            _agentSettingsStore = agentSettingsStore;
        }

        public override bool SupportsRestart => false;

        public static DotNetCoreConfiguration CreateConfiguration(string identifier, IAgentSettingsStore agentSettingsStore, Process process)
        {
            var configuration = new DotNetCoreConfiguration(identifier, process);
            configuration.LoadFrom(agentSettingsStore.GetConfiguration(ProcessType.DotNetCore, identifier));
            return configuration;
        }

        /// <summary>
        /// Every application the settings store knows of and every one a running "dotnet" process
        /// runs; a process whose command line cannot be read is left out.
        /// </summary>
        public override void LoadConfigurationData()
        {
            // Reload first, so applications that another process saved since the last load are
            // listed.
            _agentSettingsStore.Reload();
            // Case-insensitive keys make "MyApp.dll" and "myapp.dll" one application, matching the
            // Union below.
            var running = new Dictionary<string, Process>(StringComparer.OrdinalIgnoreCase);
            // Only processes named dotnet are scanned; an application run as its own executable is
            // found only through the store.
            foreach (var process in Process.GetProcessesByName("dotnet"))
            {
                // A process that exits or denies access is dropped instead of failing the whole
                // load.
                try
                {
                    // When several processes run the same assembly, the last one found wins.
                    var assembly = process.GetDotNetCoreProcessName();
                    if (assembly != null)
                        running[assembly] = process;
                }
                catch (Exception)
                {
                }
            }

            // The union keeps each identifier once, spelled as it first appears, with stored ones
            // first. A stored application with no running process gets a null process.
            _configurations = _agentSettingsStore.GetConfigurations(ProcessType.DotNetCore).Select(c => c.Identifier)
                .Union(running.Keys, StringComparer.OrdinalIgnoreCase)
                .Select(identifier => (IProfilerConfiguration)CreateConfiguration(identifier, _agentSettingsStore, running.GetValueOrDefault(identifier)))
                .ToList();
        }

        public override IList<IProfilerConfiguration> GetAllConfigurations()
        {
            return _configurations;
        }

        public override bool Enable(IProfilerConfiguration configuration)
        {
            return Store(configuration, enabled: true, suspended: null);
        }

        public override bool Disable(IProfilerConfiguration configuration)
        {
            return Store(configuration, enabled: false, suspended: null);
        }

        public override bool Suspend(IProfilerConfiguration configuration)
        {
            return Store(configuration, enabled: null, suspended: true);
        }

        public override bool Resume(IProfilerConfiguration configuration)
        {
            return Store(configuration, enabled: null, suspended: false);
        }

        public override bool Restart(IProfilerConfiguration configuration)
        {
            return false;
        }

        private bool Store(IProfilerConfiguration configuration, bool? enabled, bool? suspended)
        {
            // The configuration is written on every call, even when only a flag changes.
            _agentSettingsStore.SetConfiguration(ProcessType.DotNetCore, configuration);
            if (enabled.HasValue)
                _agentSettingsStore.SetEnabled(ProcessType.DotNetCore, configuration.Identifier, enabled.Value);
            if (suspended.HasValue)
                _agentSettingsStore.SetSuspendedStatus(ProcessType.DotNetCore, configuration.Identifier, suspended.Value);
            // SaveChanges comes once, after all writes, so the settings and flags are saved
            // together.
            _agentSettingsStore.SaveChanges();
            return true;
        }
    }
}
