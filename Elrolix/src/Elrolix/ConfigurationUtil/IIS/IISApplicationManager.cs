using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Web.Administration;

namespace Elrolix.ConfigurationUtil.IIS;

/// <summary>
/// Registers and unregisters the profiler for IIS application pools.
/// </summary>
public sealed class IISApplicationManager
{
    /// <summary>
    /// The same CLSID is written to COR_PROFILER and CORECLR_PROFILER, so one value covers both
    /// runtimes.
    /// </summary>
    private const string ProfilerId = "{e2338988-38cc-48cd-a6b6-b441c31f34f1}";

    /// <summary>
    /// Registers the profiler with the IIS application pool for the given process.
    /// </summary>
    /// <param name="processId">The ID of the process to register the profiler for.</param>
    /// <param name="apiKey">The Elrolix application API key to apply to the site.</param>
    /// <param name="allowSharedApplicationPool">
    /// Whether to allow registration when the application pool is shared
    /// across multiple sites</param>
    /// <param name="recycleAppPool">Whether to recycle the IIS application pool</param>
    /// <returns>The result of the operation.</returns>
    public Result Register(int processId, string apiKey, bool allowSharedApplicationPool, bool recycleAppPool)
    {
        // The normalized key, not the raw input, is used for both PROTON_API_KEY and the blacklist
        // file name.
        if (!ApiKeyValidation.TryNormalize(apiKey, out var normalizedApiKey))
        {
            return new Result(false, "Enter a valid Elrolix application API key from Application Settings.");
        }

        if (!TryGetProcess(processId, out var w3wpResult))
        {
            return w3wpResult.Item2!;
        }

        var w3wpProcess = w3wpResult.Item1;

        using var serverManager = new ServerManager();
        if (!TryFindApplicationPool(w3wpProcess!, serverManager, allowSharedApplicationPool, out var appPoolResult))
        {
            return appPoolResult.Item2!;
        }

        var appPool = appPoolResult.Item1!;

        var runtime = GetRuntime(appPool);
        if (runtime == IisRuntime.Unsupported)
        {
            return new Result(false, $"Application pool '{appPool.Name}' uses unsupported managed runtime '{appPool.ManagedRuntimeVersion}'.");
        }

        var environmentVariablesResult = GetVariablesToApply(runtime, appPool.Enable32BitAppOnWin64, normalizedApiKey);
        if (!environmentVariablesResult.Success)
        {
            return new Result(false, environmentVariablesResult.Error!);
        }

        var environmentVariables = GetEnvironmentVariables(serverManager, appPool.Name);
        var existingStartupHooks = GetEnvironmentVariable(environmentVariables, "DOTNET_STARTUP_HOOKS");
        // Strips every profiler variable this tool manages before writing the new set, so
        // switching runtime or bitness leaves no stale COR_ or CORECLR_ entries behind. The
        // startup hook is kept here so user hooks survive; only the Elrolix entry is filtered out
        // below.
        RemoveProfilerEnvironment(environmentVariables, removeStartupHook: false);

        // A Framework pool never gets DOTNET_STARTUP_HOOKS from GetVariablesToApply, so a Elrolix
        // hook left by an earlier CoreClr registration must be removed explicitly. The variable is
        // deleted when nothing else remains in it.
        if (runtime == IisRuntime.Framework)
        {
            var cleanedStartupHooks = StartupHookPathList.Remove(existingStartupHooks, new ProfilerLocator().DiscoverStartupHookPath());
            if (cleanedStartupHooks is null)
            {
                DeleteEnvironmentVariable(environmentVariables, "DOTNET_STARTUP_HOOKS");
            }
            else
            {
                SetEnvironmentVariable(environmentVariables, "DOTNET_STARTUP_HOOKS", cleanedStartupHooks);
            }
        }

        foreach (var environmentVariable in environmentVariablesResult.Variables!)
        {
            // DOTNET_STARTUP_HOOKS is a list shared with user hooks, so the Elrolix path is merged
            // into the current value instead of overwriting it. Add also drops older Elrolix
            // entries, so registering twice does not duplicate the hook.
            if (string.Equals(environmentVariable.Name, "DOTNET_STARTUP_HOOKS", StringComparison.Ordinal))
            {
                SetEnvironmentVariable(
                    environmentVariables,
                    environmentVariable.Name,
                    StartupHookPathList.Add(GetEnvironmentVariable(environmentVariables, environmentVariable.Name), environmentVariable.Value));
            }
            else
            {
                SetEnvironmentVariable(environmentVariables, environmentVariable.Name, environmentVariable.Value);
            }
        }

        // Nothing reaches applicationHost.config until this commit. An earlier return, for example
        // an unsupported runtime or a missing profiler, leaves the configuration untouched.
        serverManager.CommitChanges();

        // The settings are already committed at this point, so a failed recycle reports failure
        // but does not roll back the registration. The environment only takes effect in worker
        // processes started after a recycle.
        if (recycleAppPool && Recycle(appPool, "registered") is { } recycleFailure)
        {
            return recycleFailure;
        }

        return new Result(true, "The profiler has been registered for the application pool.");
    }

    /// <summary>
    /// Unregisters the profiler for the IIS application pool of the given worker process.
    /// </summary>
    /// <param name="requestProcessId">The ID of the IIS worker process.</param>
    /// <param name="recycleAppPool">Whether to recycle the IIS application pool.</param>
    /// <returns>The result of the operation.</returns>
    public Result Unregister(int requestProcessId, bool recycleAppPool)
    {
        if (!TryGetProcess(requestProcessId, out var workerResult))
        {
            return workerResult.Item2!;
        }

        var workerProcess = workerResult.Item1!;

        using var serverManager = new ServerManager();
        // Unregistering is allowed on shared pools, because removal should never be blocked by the
        // shared-pool check that guards registration.
        if (!TryFindApplicationPool(workerProcess, serverManager, allowSharedApplicationPool: true, out var appPoolResult))
        {
            return appPoolResult.Item2!;
        }

        var appPool = appPoolResult.Item1!;
        var environmentVariables = GetEnvironmentVariables(serverManager, appPool.Name);
        // Remove only Elrolix's startup hook while preserving any user-installed hooks.
        var cleanedStartupHooks = StartupHookPathList.Remove(
            GetEnvironmentVariable(environmentVariables, "DOTNET_STARTUP_HOOKS"),
            new ProfilerLocator().DiscoverStartupHookPath());
        RemoveProfilerEnvironment(environmentVariables, removeStartupHook: false);
        if (cleanedStartupHooks is null)
        {
            DeleteEnvironmentVariable(environmentVariables, "DOTNET_STARTUP_HOOKS");
        }
        else
        {
            SetEnvironmentVariable(environmentVariables, "DOTNET_STARTUP_HOOKS", cleanedStartupHooks);
        }

        serverManager.CommitChanges();

        if (recycleAppPool && Recycle(appPool, "unregistered") is { } recycleFailure)
        {
            return recycleFailure;
        }

        return new Result(true, "The profiler has been unregistered.");
    }

    /// <summary>
    /// Turns profiling back on for a registered pool by setting its *_ENABLE_PROFILING variables to
    /// 1; the rest of the registration stays as it is.
    /// </summary>
    public Result EnableProfiling(int processId, bool recycleAppPool)
    {
        return SetProfilingEnabled(processId, true, recycleAppPool);
    }

    /// <summary>
    /// Turns profiling off for a registered pool by setting its *_ENABLE_PROFILING variables to 0,
    /// keeping the registration so that EnableProfiling can restore it.
    /// </summary>
    public Result DisableProfiling(int processId, bool recycleAppPool)
    {
        return SetProfilingEnabled(processId, false, recycleAppPool);
    }

    private Result SetProfilingEnabled(int processId, bool enabled, bool recycleAppPool)
    {
        if (!TryGetProcess(processId, out var workerResult))
        {
            return workerResult.Item2!;
        }

        using var serverManager = new ServerManager();
        // Like Unregister, this only changes a registration that exists, so shared pools are
        // allowed.
        if (!TryFindApplicationPool(workerResult.Item1!, serverManager, allowSharedApplicationPool: true, out var appPoolResult))
        {
            return appPoolResult.Item2!;
        }

        var appPool = appPoolResult.Item1!;
        var environmentVariables = GetEnvironmentVariables(serverManager, appPool.Name);
        var switches = new[] { "COR_ENABLE_PROFILING", "CORECLR_ENABLE_PROFILING" }
            .Where(name => GetEnvironmentVariable(environmentVariables, name) is not null)
            .ToArray();
        if (switches.Length == 0)
        {
            return new Result(false, $"The profiler is not registered for the application pool '{appPool.Name}'.");
        }

        foreach (var name in switches)
        {
            SetEnvironmentVariable(environmentVariables, name, enabled ? "1" : "0");
        }

        serverManager.CommitChanges();

        var action = enabled ? "enabled" : "disabled";
        if (recycleAppPool && Recycle(appPool, action) is { } recycleFailure)
        {
            return recycleFailure;
        }

        return new Result(true, $"Profiling has been {action} for the application pool.");
    }

    /// <summary>
    /// Returns null when the pool recycled, else the failure to report. The configuration change
    /// named by <paramref name="action"/> is already committed and stays either way.
    /// </summary>
    private static Result? Recycle(ApplicationPool appPool, string action)
    {
        try
        {
            var recycleResult = appPool.Recycle();
            // Any state other than Starting or Started counts as a failed recycle, even though
            // the configuration change stands.
            if (recycleResult != ObjectState.Starting &&
                recycleResult != ObjectState.Started)
            {
                return new Result(false, $"The profiler has been {action} but failed to recycle the application pool.");
            }
        }
        catch (Exception e)
        {
            return new Result(false, $"The profiler has been {action} but failed to recycle the application pool: {e.Message}");
        }

        return null;
    }

    /// <summary>
    /// Only w3wp processes are accepted. GetProcessById throws ArgumentException when no process
    /// has the given ID, and that becomes a not-found result.
    /// </summary>
    private bool TryGetProcess(int processId, out (Process? process, Result? result) result)
    {
        try
        {
            var w3wpProcess = Process.GetProcessById(processId);
            if (!string.Equals(w3wpProcess.ProcessName, "w3wp", StringComparison.OrdinalIgnoreCase))
            {
                result = (null, new Result(false, "The process is not an IIS process."));
                return false;
            }

            result = (w3wpProcess, null);
            return true;
        }
        catch (ArgumentException)
        {
            result = (null, new Result(false, "The process was not found."));
            return false;
        }
    }

    /// <summary>
    /// Returns the pool of the first application whose pool lists this process ID among its worker
    /// processes. Errors while reading sites are logged and end up as the generic not-associated
    /// result.
    /// </summary>
    private bool TryFindApplicationPool(
        Process process,
        ServerManager serverManager,
        bool allowSharedApplicationPool,
        out (ApplicationPool? appPool, Result? result) result)
    {
        try
        {
            foreach (var site in serverManager.Sites)
            {
                foreach (var app in site.Applications)
                {
                    var appPool = serverManager.ApplicationPools[app.ApplicationPoolName];
                    if (appPool is null)
                    {
                        continue;
                    }

                    if (!appPool.WorkerProcesses.Any(wp => wp.ProcessId == process.Id))
                    {
                        continue;
                    }

                    // Counts sites with at least one application in this pool. A site with several
                    // applications in the same pool counts once, so two sites give a siteCount of
                    // 2.
                    var siteCount = serverManager.Sites.Count(s =>
                        s.Applications.Any(x => x.ApplicationPoolName == app.ApplicationPoolName));
                    if (siteCount > 1 && !allowSharedApplicationPool)
                    {
                        result = (null, new Result(false,
                            $"The application pool '{app.ApplicationPoolName}' has {siteCount} sites associated with it. Registering the profiler for this application pool will affect all sites."));
                        return false;
                    }

                    result = (appPool, null);
                    return true;
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"Error getting IIS sites info: {e.Message}");
        }

        result = (null, new Result(false, "The process is not associated with an application pool."));
        return false;
    }

    /// <summary>
    /// Fails when the DLL for the pool's bitness is missing, but still writes both _32 and _64
    /// paths when they exist, so either bitness can load its own copy.
    /// </summary>
    private static VariablesResult GetVariablesToApply(IisRuntime runtime, bool is32Bit, string apiKey)
    {
        var profilerLocator = new ProfilerLocator();
        var profilerPath64 = profilerLocator.DiscoverLatestProfilerX64DllPath();
        var profilerPath86 = profilerLocator.DiscoverLatestProfilerX86DllPath();
        // A pool with Enable32BitAppOnWin64 set runs 32-bit workers, so it needs the x86 DLL as
        // the primary path.
        var profilerPath = is32Bit ? profilerPath86 : profilerPath64;

        if (string.IsNullOrEmpty(profilerPath))
        {
            return new VariablesResult(null, $"The {(is32Bit ? "32-bit" : "64-bit")} Elrolix profiler could not be found.");
        }

        var variables = new List<(string Name, string Value)>();
        if (runtime == IisRuntime.Framework)
        {
            variables.Add(("COR_PROFILER", ProfilerId));
            variables.Add(("COR_ENABLE_PROFILING", "1"));
            variables.Add(("COR_PROFILER_PATH", profilerPath));

            if (!string.IsNullOrEmpty(profilerPath64))
            {
                variables.Add(("COR_PROFILER_PATH_64", profilerPath64));
            }

            if (!string.IsNullOrEmpty(profilerPath86))
            {
                variables.Add(("COR_PROFILER_PATH_32", profilerPath86));
            }
        }
        else
        {
            var startupHookPath = profilerLocator.DiscoverStartupHookPath();
            if (string.IsNullOrEmpty(startupHookPath))
            {
                return new VariablesResult(null, "The Elrolix request-correlation startup hook could not be found.");
            }

            variables.Add(("DOTNET_STARTUP_HOOKS", startupHookPath));
            variables.Add(("CORECLR_PROFILER", ProfilerId));
            variables.Add(("CORECLR_ENABLE_PROFILING", "1"));
            variables.Add(("CORECLR_PROFILER_PATH", profilerPath));

            if (!string.IsNullOrEmpty(profilerPath64))
            {
                variables.Add(("CORECLR_PROFILER_PATH_64", profilerPath64));
            }

            if (!string.IsNullOrEmpty(profilerPath86))
            {
                variables.Add(("CORECLR_PROFILER_PATH_32", profilerPath86));
            }
        }

        // Use the common app data folder since the IIS app pool sandbox can't access the current user's app data folder.
        var blacklistDirectoryPath = Environment.GetEnvironmentVariable("Elrolix_BlacklistDirectoryPath") ??
                                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                         "Elrolix",
                                         "Blacklist");
        
        variables.Add(("PROTON_USER_OVERRIDES_FILE", Path.Combine(blacklistDirectoryPath, BlacklistFileName.Create(apiKey))));
        variables.Add(("COMPLUS_ProfAPI_ProfilerCompatibilitySetting", "EnableV2Profiler"));
        variables.Add(("PROTON_USE_MULTICAST", "0"));
        variables.Add(("PROTON_API_KEY", apiKey));
        variables.Add(("PROTON_NETWORK_MODE", "Udp"));

        return new VariablesResult(variables, null);
    }

    /// <summary>
    /// "v4.0" means the CLR 4 Framework and an empty version means "No Managed Code", which is how
    /// ASP.NET Core pools are hosted. Any other version is rejected.
    /// </summary>
    private static IisRuntime GetRuntime(ApplicationPool appPool)
    {
        return appPool.ManagedRuntimeVersion switch
        {
            "v4.0" => IisRuntime.Framework,
            "" => IisRuntime.CoreClr,
            _ => IisRuntime.Unsupported
        };
    }

    /// <summary>
    /// Includes DOTNET_ profiler names that this tool never sets, so entries set by other means
    /// are cleared too; ProcessDetails shows the same names.
    /// </summary>
    internal static readonly string[] ProfilerVariableNames =
        [
            "COR_ENABLE_PROFILING",
            "COR_PROFILER",
            "COR_PROFILER_PATH",
            "COR_PROFILER_PATH_32",
            "COR_PROFILER_PATH_64",
            "CORECLR_ENABLE_PROFILING",
            "CORECLR_PROFILER",
            "CORECLR_PROFILER_PATH",
            "CORECLR_PROFILER_PATH_32",
            "CORECLR_PROFILER_PATH_64",
            "DOTNET_ENABLE_PROFILING",
            "DOTNET_PROFILER",
            "DOTNET_PROFILER_PATH",
            "DOTNET_PROFILER_PATH_32",
            "DOTNET_PROFILER_PATH_64",
            "COMPLUS_ProfAPI_ProfilerCompatibilitySetting",
            "PROTON_USER_OVERRIDES_FILE",
            "PROTON_API_KEY",
            "PROTON_STARTUP_PERIOD",
            "PROTON_DEBUG_LOGLEVEL",
            "PROTON_USE_MULTICAST",
            "PROTON_NETWORK_MODE"
        ];

    internal static void RemoveProfilerEnvironment(
        ConfigurationElementCollection environmentVariables,
        bool removeStartupHook)
    {
        foreach (var name in ProfilerVariableNames)
        {
            DeleteEnvironmentVariable(environmentVariables, name);
        }

        if (removeStartupHook)
        {
            DeleteEnvironmentVariable(environmentVariables, "DOTNET_STARTUP_HOOKS");
        }
    }

    internal static void SetEnvironmentVariable(ConfigurationElementCollection environmentVariables, string name, string value)
    {
        // Update in place to preserve any user-defined variables sharing the process.
        var existing = FindElement(environmentVariables, "add", "name", name);
        if (existing is null)
        {
            var element = environmentVariables.CreateElement("add");
            element.SetAttributeValue("name", name);
            element.SetAttributeValue("value", value);
            environmentVariables.Add(element);
            return;
        }

        existing.SetAttributeValue("value", value);
    }

    internal static void DeleteEnvironmentVariable(ConfigurationElementCollection environmentVariables, string name)
    {
        var existing = FindElement(environmentVariables, "add", "name", name);
        if (existing is not null)
        {
            environmentVariables.Remove(existing);
        }
    }

    /// <summary>
    /// Returns null when the variable is absent, which StartupHookPathList treats as an empty list.
    /// </summary>
    private static string? GetEnvironmentVariable(ConfigurationElementCollection environmentVariables, string name)
    {
        var existing = FindElement(environmentVariables, "add", "name", name);
        return existing?.GetAttributeValue("value")?.ToString();
    }

    /// <summary>
    /// Throws when the pool is missing from the configuration, for example if it was deleted after
    /// it was found through the worker process.
    /// </summary>
    private static ConfigurationElementCollection GetEnvironmentVariables(ServerManager serverManager, string appPoolName)
    {
        var configuration = serverManager.GetApplicationHostConfiguration();
        var section = configuration.GetSection("system.applicationHost/applicationPools");
        var applicationPools = section.GetCollection();
        var appPoolElem = FindElement(applicationPools, "add", "name", appPoolName);
        if (appPoolElem is null)
        {
            throw new InvalidOperationException($"Application pool '{appPoolName}' was not found.");
        }

        return appPoolElem.GetCollection("environmentVariables");
    }

    /// <summary>
    /// The variables configured on the pool, by name, for the details of its worker process.
    /// </summary>
    internal static Dictionary<string, string> GetPoolEnvironment(ServerManager serverManager, string appPoolName)
    {
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var element in GetEnvironmentVariables(serverManager, appPoolName))
        {
            var name = element.GetAttributeValue("name")?.ToString();
            if (!string.IsNullOrEmpty(name))
            {
                variables[name] = element.GetAttributeValue("value")?.ToString() ?? string.Empty;
            }
        }

        return variables;
    }

    /// <summary>
    /// keyValues alternates attribute name and expected value, for example ("name", "PoolA"), so it
    /// must have an even length. Tag and value comparisons ignore case. The first match wins.
    /// </summary>
    private static ConfigurationElement? FindElement(ConfigurationElementCollection collection, string elementTagName, params string[] keyValues)
    {
        const StringComparison comparison = StringComparison.OrdinalIgnoreCase;
        foreach (var element in collection)
        {
            if (string.Equals(element.ElementTagName, elementTagName, comparison))
            {
                var matches = true;
                for (var i = 0; i < keyValues.Length; i += 2)
                {
                    var key = keyValues[i];
                    var value = keyValues[i + 1];
                    var actualValue = element.GetAttributeValue(key)?.ToString();
                    if (!string.Equals(actualValue, value, comparison))
                    {
                        matches = false;
                        break;
                    }
                }

                if (matches)
                {
                    return element;
                }
            }
        }

        return null;
    }
    
    /// <summary>
    /// Represents the result of an operation.
    /// </summary>
    /// <param name="Success">Whether the operation was successful.</param>
    /// <param name="Message">A message describing the result of the operation.</param>
    public record Result(bool Success, string Message);

    private sealed record VariablesResult(
        IReadOnlyList<(string Name, string Value)>? Variables,
        string? Error)
    {
        public bool Success => Variables is not null;
    }

    private enum IisRuntime
    {
        Framework,
        CoreClr,
        Unsupported
    }
}
