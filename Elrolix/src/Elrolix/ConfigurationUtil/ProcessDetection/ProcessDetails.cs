using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Elrolix.ConfigurationUtil.IIS;
using Microsoft.Web.Administration;
using Mindscape.SyroRia.Common.ProfilerConfiguration.Implementation;

namespace Elrolix.ConfigurationUtil.ProcessDetection;

/// <summary>
/// Reads one process's runtime, IIS pool and profiler configuration for the details page and
/// `app details`.
/// </summary>
public class ProcessDetails
{
    /// <summary>
    /// Null when no process has the id. A process that is not .NET still gets its name, working
    /// directory and environment, with the runtime fields left empty.
    /// </summary>
    public Detail? GetProcessDetail(int processId)
    {
        Process process;
        try
        {
            process = Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
            return null;
        }

        using (process)
        {
            // A worker process yields one App per site; they share the runtime fields read here.
            var app = new ProcessDetection().ScanAllProcesses(processId).FirstOrDefault();
            var detail = new Detail
            {
                ProcessId = processId,
                ProcessName = app?.Name ?? process.ProcessName,
                WorkingDirectory = GetWorkingDirectory(process),
                DotNetVersion = app?.DotNetVersion ?? string.Empty,
                FrameworkType = app?.FrameworkType ?? "Unknown",
                IsWeb = app?.IsWeb == true,
                IsProfiled = app?.IsProfiled == true,
                IsIIS = string.Equals(process.ProcessName, "w3wp", StringComparison.OrdinalIgnoreCase)
            };
            detail.Framework = detail.DotNetVersion.StartsWith(".NET Framework", StringComparison.Ordinal) ? ".NET Framework"
                : detail.DotNetVersion.StartsWith(".NET", StringComparison.Ordinal) ? ".NET Core"
                : "Unknown";

            // Machine and user variables are only kept apart on Windows; elsewhere these are empty.
            var locations = new Dictionary<string, Dictionary<string, string>>
            {
                ["Machine"] = ToDictionary(Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Machine)),
                ["User"] = ToDictionary(Environment.GetEnvironmentVariables(EnvironmentVariableTarget.User)),
                ["Process"] = ReadProcessEnvironment(processId)
            };
            if (detail.IsIIS)
            {
                AddIisInfo(detail, locations);
            }

            detail.ProfilerLocation = FindLoadedProfiler(process)
                ?? (detail.Is32Bit
                    ? new ProfilerLocator().DiscoverLatestProfilerX86DllPath()
                    : new ProfilerLocator().DiscoverLatestProfilerX64DllPath())
                ?? "Not found";

            foreach (var (location, variables) in locations)
            {
                var profilerVariables = variables
                    .Where(variable => IsProfilerVariable(variable.Key))
                    .ToDictionary(variable => variable.Key, variable => ProcessEnvironmentValuePolicy.Protect(variable.Key, variable.Value) ?? string.Empty);
                if (profilerVariables.Count > 0)
                {
                    detail.EnvironmentVariables[location] = profilerVariables;
                }
            }

            AddWarnings(detail);
            return detail;
        }
    }

    private static bool IsProfilerVariable(string name)
    {
        return name.Equals("DOTNET_STARTUP_HOOKS", StringComparison.OrdinalIgnoreCase)
            || IISApplicationManager.ProfilerVariableNames.Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// /proc/PID/cwd where the system has it, else the folder of the executable.
    /// </summary>
    private static string GetWorkingDirectory(Process process)
    {
        try
        {
            var procCwd = new DirectoryInfo($"/proc/{process.Id}/cwd");
            return procCwd.Exists
                ? procCwd.LinkTarget ?? string.Empty
                : Path.GetDirectoryName(process.MainModule?.FileName) ?? string.Empty;
        }
        catch (Exception)
        {
            // Another user's process: the link and its modules are not readable.
            return string.Empty;
        }
    }

    /// <summary>
    /// /proc/PID/environ holds the environment the process started with, as NUL-separated
    /// NAME=value entries; it is empty where there is no /proc or it cannot be read.
    /// </summary>
    private static Dictionary<string, string> ReadProcessEnvironment(int processId)
    {
        var variables = new Dictionary<string, string>();
        try
        {
            var path = $"/proc/{processId}/environ";
            if (!File.Exists(path))
            {
                return variables;
            }

            foreach (var entry in File.ReadAllText(path).Split('\0', StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = entry.IndexOf('=');
                if (separator > 0)
                {
                    variables[entry[..separator]] = entry[(separator + 1)..];
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return variables;
    }

    private static Dictionary<string, string> ToDictionary(System.Collections.IDictionary variables)
    {
        return variables.Keys.Cast<string>().ToDictionary(key => key, key => variables[key]?.ToString() ?? string.Empty);
    }

    /// <summary>
    /// Fills the IIS fields from the pool whose live worker list holds this process, the way
    /// ProcessDetection and IISApplicationManager match them, and adds the pool's variables.
    /// </summary>
    private static void AddIisInfo(Detail detail, Dictionary<string, Dictionary<string, string>> locations)
    {
        try
        {
            using var serverManager = new ServerManager();
            var siteNames = new List<string>();
            foreach (var site in serverManager.Sites)
            {
                foreach (var application in site.Applications)
                {
                    var pool = serverManager.ApplicationPools[application.ApplicationPoolName];
                    if (pool is null || !pool.WorkerProcesses.Any(wp => wp.ProcessId == detail.ProcessId))
                    {
                        continue;
                    }

                    if (!siteNames.Contains(site.Name))
                    {
                        siteNames.Add(site.Name);
                    }

                    if (detail.AppPoolName.Length == 0)
                    {
                        detail.AppPoolName = pool.Name;
                        detail.AppPoolId = pool.Name;
                        detail.Is32Bit = pool.Enable32BitAppOnWin64;
                        detail.ManagedRuntimeVersion = pool.ManagedRuntimeVersion switch
                        {
                            "v4.0" => ".NET 4.x",
                            "v2.0" => ".NET 2.0",
                            "" => "No managed code",
                            var other => other
                        };
                        detail.AppPoolIdentityType = pool.ProcessModel.IdentityType.ToString();
                        detail.AppPoolIdentity = pool.ProcessModel.IdentityType switch
                        {
                            ProcessModelIdentityType.SpecificUser => pool.ProcessModel.UserName,
                            ProcessModelIdentityType.ApplicationPoolIdentity => $@"IIS APPPOOL\{pool.Name}",
                            ProcessModelIdentityType.NetworkService => @"NT AUTHORITY\NETWORK SERVICE",
                            ProcessModelIdentityType.LocalService => @"NT AUTHORITY\LOCAL SERVICE",
                            _ => @"NT AUTHORITY\SYSTEM"
                        };
                        locations[$"Application pool {pool.Name}"] = IISApplicationManager.GetPoolEnvironment(serverManager, pool.Name);
                    }
                }
            }

            detail.IISName = string.Join(", ", siteNames);
        }
        catch (Exception ex)
        {
            detail.EnvironmentVariableWarnings.Add($"The IIS configuration could not be read: {ex.Message}");
        }
    }

    private static string? FindLoadedProfiler(Process process)
    {
        try
        {
            return process.Modules.Cast<ProcessModule>()
                .FirstOrDefault(module => module.ModuleName.Contains("ElrolixProfiler", StringComparison.OrdinalIgnoreCase))
                ?.FileName;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Flags the settings that keep the profiler from loading: a switch that is not 1, another
    /// profiler's CLSID, a profiler path that does not exist, and variables of the other runtime.
    /// </summary>
    private static void AddWarnings(Detail detail)
    {
        foreach (var (location, variables) in detail.EnvironmentVariables)
        {
            foreach (var (name, value) in variables)
            {
                if (name.EndsWith("_ENABLE_PROFILING", StringComparison.OrdinalIgnoreCase) && value != "1")
                {
                    detail.EnvironmentVariableWarnings.Add($"{name} is '{value}' in {location}, so profiling is off.");
                }
                else if (name.EndsWith("_PROFILER", StringComparison.OrdinalIgnoreCase) && !string.Equals(value, ConfigurationProviderBase.CorProfilerValue, StringComparison.OrdinalIgnoreCase))
                {
                    detail.EnvironmentVariableWarnings.Add($"{name} in {location} names another profiler: {value}");
                }
                else if (name.Contains("_PROFILER_PATH", StringComparison.OrdinalIgnoreCase) && !File.Exists(value))
                {
                    detail.EnvironmentVariableWarnings.Add($"{name} in {location} points to a file that does not exist: {value}");
                }

                if ((name.StartsWith("COR_", StringComparison.OrdinalIgnoreCase) && detail.Framework == ".NET Core")
                    || (name.StartsWith("CORECLR_", StringComparison.OrdinalIgnoreCase) && detail.Framework == ".NET Framework"))
                {
                    detail.EnvironmentVariableWarnings.Add($"{name} in {location} is not read by {detail.Framework} processes.");
                }
            }
        }
    }

    /// <summary>
    /// What the details page and `app details` show for one process; plain settable properties so
    /// the agent's local API can send it as JSON.
    /// </summary>
    public class Detail
    {
        public int ProcessId { get; set; }
        public string ProcessName { get; set; } = string.Empty;
        public string WorkingDirectory { get; set; } = string.Empty;
        public string DotNetVersion { get; set; } = string.Empty;
        /// <summary>Self Contained, Runtime Dependent or Unknown, as ProcessDetection reports it.</summary>
        public string FrameworkType { get; set; } = string.Empty;
        /// <summary>.NET Framework, .NET Core or Unknown.</summary>
        public string Framework { get; set; } = string.Empty;
        public bool IsWeb { get; set; }
        public bool IsIIS { get; set; }
        public string IISName { get; set; } = string.Empty;
        public string AppPoolName { get; set; } = string.Empty;
        public string AppPoolId { get; set; } = string.Empty;
        public string AppPoolIdentity { get; set; } = string.Empty;
        public string AppPoolIdentityType { get; set; } = string.Empty;
        public bool Is32Bit { get; set; }
        public string ManagedRuntimeVersion { get; set; } = string.Empty;
        public bool IsProfiled { get; set; }
        public string ProfilerLocation { get; set; } = string.Empty;
        /// <summary>Profiler-related variables by where they are set, values passed through ProcessEnvironmentValuePolicy.</summary>
        public Dictionary<string, Dictionary<string, string>> EnvironmentVariables { get; set; } = new();
        public List<string> EnvironmentVariableWarnings { get; set; } = new();
    }
}
