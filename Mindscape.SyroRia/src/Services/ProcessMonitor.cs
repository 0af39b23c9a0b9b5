/*
 * Maps operating-system process ids to profiler configurations and keeps that map in a shared
 * concurrent cache. Execute reloads the agent settings every 180 seconds until cancelled, and the
 * SettingsReloaded handler rebuilds the cached entries for IIS, Windows service and .NET Core
 * processes. GetConfigurationForProcess first reads the cache. On a miss it refreshes only the
 * process's own type, then tries a standalone configuration by process name, and finally builds a
 * Fallback configuration with the default API key. The reload loop and lookup callers can run at
 * the same time, which is why the cache is a ConcurrentDictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Web.Administration;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Services
{
    public class ProcessMonitor : ProcessConfigurationProviderBase
    {
        private readonly IAgentSettingsStore _agentSettingsStore;
        private readonly ILogger _logger;
        private readonly CancellationToken _token;
        private readonly IServerConfigurator _serverConfigurator;

        /// <summary>
        /// Keyed by process id; each entry's ProcessType decides which refresh pass may later
        /// remove it.
        /// </summary>
        private readonly ConcurrentDictionary<int, IProcessConfiguration> _processConfigurationByProcessId = new ConcurrentDictionary<int, IProcessConfiguration>();

        public ProcessMonitor(IAgentSettingsStore agentSettingsStore, IServerConfigurator serverConfigurator, ILogger logger, CancellationToken token)
        {
            _agentSettingsStore = agentSettingsStore;
            _logger = logger;
            _token = token;
            _serverConfigurator = serverConfigurator;
            // Subscribing here means every settings reload, including those from Execute, rebuilds
            // the process cache.
            _agentSettingsStore.SettingsReloaded += OnSettingsReloaded;

            // The handler is removed once the token is cancelled, so the store stops calling into
            // a monitor that has stopped.
            token.Register(() =>
                {
                    agentSettingsStore.SettingsReloaded -= OnSettingsReloaded;
                });
        }

        public void Execute()
        {
            // Reload runs at once on start and again after each wait. WaitOne returns early when
            // the token is cancelled, so shutdown does not wait out the full 180 seconds.
            while (!_token.IsCancellationRequested)
            {
                _agentSettingsStore.Reload();
                _token.WaitHandle.WaitOne(TimeSpan.FromSeconds(180));
            }

            _logger.Log("ProcessMonitor stopped");
        }

        private void OnSettingsReloaded(object sender, EventArgs args)
        {
            RefreshAll();
        }

        /// <summary>
        /// Each process type gets its own try block, so a failure while listing one type does not
        /// stop the others. A type whose listing throws keeps its previous cache entries, because
        /// no refresh runs for it.
        /// </summary>
        internal void RefreshAll()
        {
            try
            {
                var iisWorkerProcesses = GetIISWorkerProcesses();
                RefreshProcessesByProcessType(ProcessType.IIS, iisWorkerProcesses);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }

            try
            {
                var windowsProcesses = GetWindowsProcesses();
                RefreshProcessesByProcessType(ProcessType.WindowsService, windowsProcesses);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }

            try
            {
                var dotNetCoreProcesses = GetDotNetCoreProcesses();
                RefreshProcessesByProcessType(ProcessType.DotNetCore, dotNetCoreProcesses);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }

        /// <summary>
        /// Returns null when IIS profiling is not allowed or no IIS configurations exist.
        /// RefreshProcessesByProcessType treats null as no running processes and drops every cached
        /// IIS entry.
        /// </summary>
        public virtual IDictionary<int, IProcessConfiguration> GetIISWorkerProcesses()
        {
            if (!_serverConfigurator.CanProfile(ProcessType.IIS))
                return null;

            var allIisSiteConfigurations = _agentSettingsStore.GetConfigurations(ProcessType.IIS);
            if (allIisSiteConfigurations.Length == 0)
                return null;

            var runningSiteProcesses = new Dictionary<int, IProcessConfiguration>();

            using (var serverManager = new ServerManager())
            {
                foreach (var pool in serverManager.ApplicationPools)
                {
                    var identifier = pool.Name;
                    // Application pools are matched to configurations by exact, case-sensitive
                    // name equality with Identifier; pools with no configuration are skipped.
                    var poolConfiguration = allIisSiteConfigurations.FirstOrDefault(k => k.Identifier == identifier);
                    if (poolConfiguration == null) continue;

                    // Only pools that are started or starting are read, and worker processes
                    // reporting id 0 or less are left out.
                    if (pool.State == ObjectState.Started
                        || pool.State == ObjectState.Starting)
                    {
                        foreach (WorkerProcess wp in pool.WorkerProcesses)
                        {
                            if (wp.ProcessId > 0)
                                runningSiteProcesses.Add(wp.ProcessId, poolConfiguration);
                        }
                    }
                }
            }

            return runningSiteProcesses;
        }

        public virtual IDictionary<int, IProcessConfiguration> GetWindowsProcesses()
        {
            if (!_serverConfigurator.CanProfile(ProcessType.WindowsService))
                return null;

            var allWindowsProcessConfigurations = _agentSettingsStore.GetConfigurations(ProcessType.WindowsService);
            if (allWindowsProcessConfigurations.Length == 0)
                return null;

            var result = new Dictionary<int, IProcessConfiguration>();

            foreach (var config in allWindowsProcessConfigurations)
            {
                // A configuration whose identifier resolves to process id 0 is treated as not
                // running and is left out of the result.
                var pid = config.Identifier.GetProcessId();
                if (pid != 0) //may be a stale executable so just ignore it for now
                {
                    result.Add(pid, config);
                }
            }

            return result;
        }

        public virtual IDictionary<int, IProcessConfiguration> GetDotNetCoreProcesses()
        {
            if (!_serverConfigurator.CanProfile(ProcessType.DotNetCore))
                return null;

            var allDotNetCoreProcessConfigurations = _agentSettingsStore.GetConfigurations(ProcessType.DotNetCore);
            if (allDotNetCoreProcessConfigurations.Length == 0)
                return null;

            var result = new Dictionary<int, IProcessConfiguration>();

            // Every process named "dotnet" is checked. The hosted name from
            // GetDotNetCoreProcessName is compared with configuration identifiers ignoring case,
            // and processes where it is null are skipped.
            foreach (var process in Process.GetProcessesByName("dotnet"))
            {
                var dotNetCoreProcessDll = process.GetDotNetCoreProcessName();
                if (dotNetCoreProcessDll != null)
                {
                    var config = allDotNetCoreProcessConfigurations.FirstOrDefault(
                        config1 => config1.Identifier.Equals(dotNetCoreProcessDll, StringComparison.OrdinalIgnoreCase));
                    if (config != null)
                    {
                        result.Add(process.Id, config);
                    }
                }
            }

            return result;
        }

        private void RefreshProcessesByProcessType(ProcessType processType, IDictionary<int, IProcessConfiguration> currentProcessConfigurations)
        {
            // Starts by marking every cached id of this type for removal and unmarks each id still
            // running. For example, cached {10, 11} with current {11, 12} updates 11, adds 12 and
            // removes 10.
            var processIdsToRemove = _processConfigurationByProcessId.Where(kvp => kvp.Value.ProcessType == processType).Select(kvp => kvp.Key).ToList();

            if (currentProcessConfigurations != null)
            {
                // Add or update

                foreach (var kvp in currentProcessConfigurations)
                {
                    var pid = kvp.Key;
                    var configuration = kvp.Value;

                    processIdsToRemove.Remove(pid);
                    // The value is replaced even for a known id, so a configuration changed by a
                    // reload takes effect for processes that are already running.
                    _processConfigurationByProcessId.AddOrUpdate(pid, configuration, (id, config) => configuration);
                }
            }

            // Remove

            foreach (var pid in processIdsToRemove)
            {
                IProcessConfiguration _;
                _processConfigurationByProcessId.TryRemove(pid, out _);
            }
        }

        public override IProcessConfiguration GetConfigurationForProcess(int processId)
        {
            // A cache hit returns without asking the operating system anything.
            if (_processConfigurationByProcessId.ContainsKey(processId))
            {
                return _processConfigurationByProcessId[processId];
            }

            Process process = null;
            try
            {
                // GetProcessById throws ArgumentException when no process has this id. The process
                // then stays null and the lookup goes straight to the default API key.
                process = Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
            }

            if (process != null)
            {
                try
                {
                    // Only the type this process belongs to is refreshed, and the cache is checked
                    // again afterwards; any other type skips the refresh.
                    var processType = GetProcessTypeById(processId);

                    switch (processType)
                    {
                        case ProcessType.IIS:
                            var iisWorkerProcesses = GetIISWorkerProcesses();
                            RefreshProcessesByProcessType(ProcessType.IIS, iisWorkerProcesses);
                            break;
                        case ProcessType.WindowsService:
                            var windowsProcesses = GetWindowsProcesses();
                            RefreshProcessesByProcessType(ProcessType.WindowsService, windowsProcesses);
                            break;
                        case ProcessType.DotNetCore:
                            var dotNetCoreProcesses = GetDotNetCoreProcesses();
                            RefreshProcessesByProcessType(ProcessType.DotNetCore, dotNetCoreProcesses);
                            break;
                    }

                    if (_processConfigurationByProcessId.ContainsKey(processId))
                    {
                        return _processConfigurationByProcessId[processId];
                    }

                    // Standalone configurations are found by process name and cached under the
                    // process id, so later lookups hit the cache.
                    var standaloneConfiguration = _agentSettingsStore.GetConfiguration(ProcessType.Standalone, process.ProcessName);
                    if (standaloneConfiguration != null)
                    {
                        _processConfigurationByProcessId.AddOrUpdate(process.Id, standaloneConfiguration, (id, config) => standaloneConfiguration);
                        return standaloneConfiguration;
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }

            // The Fallback configuration is built on each call and never cached, so every lookup
            // for an unmatched process repeats the queries above. Without a default key the result
            // is null.
            var apiKey = _agentSettingsStore.DefaultApiKey;
            if (!string.IsNullOrEmpty(apiKey))
                return new ProcessConfiguration()
                           {
                               ApiKey = apiKey,
                               ProcessType = ProcessType.Fallback,
                           };

            return null;
        }
    }
}
