/*
 * Enumerates running processes, or a single one by id, and builds an App record for each .NET
 * process and for each IIS site served by a w3wp worker. Ordinary processes are classified from
 * their loaded modules, and their target framework is read from assembly metadata. IIS workers are
 * matched to sites through their application pools, and each site's framework is inferred from
 * files under its physical path. Most steps swallow their own exceptions. A process or site that
 * cannot be inspected is dropped or given a fallback label, but an exception in the outer loop
 * ends the scan early.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Diagnostics;
using System.Reflection.Metadata;
using Microsoft.Web.Administration;

namespace Elrolix.ConfigurationUtil.ProcessDetection;

/// <summary>
/// Finds .NET processes and IIS applications and reports runtime kind, version, self-contained vs
/// runtime-dependent, web use and whether a ElrolixProfiler module is loaded.
/// </summary>
public class ProcessDetection
{
    /// <summary>
    /// Matches a path whose last segment is coreclr.dll, libcoreclr.so or libcoreclr.dylib, in any
    /// case. "C:\rt\coreclr.dll" matches, but "C:\rt\mycoreclr.dll" does not, because the name must
    /// follow a separator or the start.
    /// </summary>
    private static readonly Regex CoreClrPattern = new(
        @"(?:^|[\\/])(?:lib)?coreclr\.(?:dll|so|dylib)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Compared case-insensitively against Process.ProcessName, which has no ".exe" suffix, so the
    /// "SyroRia.exe" entry never matches on its own.
    /// </summary>
    private static readonly string[] ExcludedProcesses = new[]
    {
        "JetBrains.Etw.Collector.Host",
        "SyroRia",
        "nvcontainer",
        "SyroRia.exe",
        "Rider.Backend",
        "spoolsv",
        "svchost",
        "WUDFHost",
        "Idle",
        "System",
        "Secure System",
        "Registry",
        "conhost",
        "SearchIndexer",
        "backgroundTaskHost",
        "RuntimeBroker",
        "dllhost",
        "Memory Compression",
        "smss",
        "csrss",
        "wininit",
        "LsaIso",
        "services",
        "MsMpEng",
        "NisSrv",
        "SecurityHealthService",
        "SgrmBroker",
        "chrome",
        "msedge",
        "NVIDIA Share",
        "slack",
        "1Password",
        "OneDrive",
        "NVDisplay.Container"
    };

    /// <summary>
    /// If anything throws while enumerating, such as an id with no running process or a name read
    /// from a process that has just exited, the loop ends and the list collected so far is
    /// returned, possibly empty.
    /// </summary>
    public IList<App> ScanAllProcesses(int? processId = null)
    {
        var applications = new List<App>();

        try
        {
            var processes = processId.HasValue 
                ? new[] { Process.GetProcessById(processId.Value) }
                : Process.GetProcesses();

            foreach (var process in processes)
            {
                if (ExcludedProcesses.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase))
                    continue;

                // This is an exact, case-sensitive name test. A worker becomes one entry per
                // hosted site instead of going through CheckProcess.
                if (process.ProcessName == "w3wp")
                {
                    var iisApps = this.CheckIISProcess(process);
                    // CheckIISProcess returns null on failure, so both null and empty results are
                    // skipped.
                    if (iisApps != null && iisApps.Any())
                        applications.AddRange(iisApps);
                }
                else
                {
                    var app = this.CheckProcess(process);
                    if (app != null) applications.Add(app);
                }
            }
        }
        catch 
        { 
        }

        return applications;
    }

    /// <summary>
    /// Returns null for processes with no runtime module, and for any process whose modules or main
    /// module cannot be read.
    /// </summary>
    private App? CheckProcess(Process process)
    {
        try
        {
            bool isDotNet = false;
            var dotnetVersion = string.Empty;
            var isSelfContained = true;
            var isProfiled = false;
            var isWeb = false;
            
            var processName = process.ProcessName;

            // For dotnet processes, try to get the actual app name from command line
            if (processName.Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var commandLine = process.GetCommandLine();
                    
                    if (!string.IsNullOrEmpty(commandLine))
                    {
                        // The line is split on single spaces and the first token ending in ".dll"
                        // is taken, so "dotnet C:\app\Api.dll --urls x" is named "dotnet Api.dll".
                        // If no token qualifies or the lookup fails, the name stays "dotnet".
                        var parts = commandLine.Split(' ');
                        
                        var dllPart = parts.FirstOrDefault(arg => arg.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
                        if (!string.IsNullOrEmpty(dllPart))
                        {
                            processName = $"dotnet {Path.GetFileName(dllPart)}";
                        }
                    }
                }
                catch
                {
                }
            }

            foreach (ProcessModule module in process.Modules)
            {
                // The loop never stops early, so the profiler and web flags cover every module,
                // and a later runtime module overwrites an earlier module's label.
                var isCoreClr = IsCoreClrModule(module.FileName);
                var moduleName = module.ModuleName.ToLowerInvariant();
                
                if (module.ModuleName.Contains("ElrolixProfiler", StringComparison.OrdinalIgnoreCase))
                    isProfiled = true;

                if (moduleName.Contains("microsoft.aspnetcore") || 
                    moduleName.Contains("system.web") ||
                    moduleName.Contains("webengine") ||
                    moduleName.Contains("w3wp"))
                {
                    isWeb = true;
                }

                // Order matters: coreclr.dll also ends with "clr.dll", so the CoreCLR test has to
                // run before the case-sensitive Framework suffix test below.
                if (isCoreClr)
                {
                    isDotNet = true;
                    dotnetVersion = ".NET";
                    
                    // When CoreCLR loads from a folder other than the executable's, as with the
                    // dotnet host using a shared runtime, the app is marked runtime-dependent.
                    // Otherwise it keeps the initial true.
                    var processDir = Path.GetDirectoryName(process.MainModule!.FileName);
                    var moduleDir = Path.GetDirectoryName(module.FileName);
                    if (!string.Equals(processDir, moduleDir, StringComparison.OrdinalIgnoreCase))
                    {
                        isSelfContained = false;
                    }
                }
                else if (module.FileName.EndsWith("clr.dll"))
                {
                    isDotNet = true;
                    dotnetVersion = ".NET Framework";
                    isSelfContained = false;
                }
            }

            if (isDotNet)
            {
                var app = new App();
                
                // For a TargetFramework of ".NETCoreApp,Version=v8.0" the label becomes ".NET
                // 8.0". With no framework found, the label is just ".NET" or ".NET Framework".
                var frameworkName = GetTargetFrameworkSafe(process.MainModule!.FileName);
                
                var frameworkInfo = string.Empty;
                if (frameworkName != null)
                {
                    var parsedFramework = ParseFrameworkName(frameworkName);
                    if (parsedFramework.Version != null)
                    {
                        frameworkInfo += $" {parsedFramework.Version.Major}.{parsedFramework.Version.Minor}";
                    }
                    else
                    {
                        frameworkInfo += " " + parsedFramework.Name;
                    }
                }
                
                app.Id = process.Id;
                app.Name = processName;
                app.DotNetVersion = dotnetVersion + frameworkInfo;
                app.FrameworkType = isSelfContained ? "Self Contained" : "Runtime Dependent";
                app.IsProfiled = isProfiled;
                app.IsWeb = isWeb;

                return app;
            }
        }
        catch
        {
        }

        return null;
    }

    internal static bool IsCoreClrModule(string modulePath)
    {
        return CoreClrPattern.IsMatch(modulePath);
    }

    /// <summary>
    /// The version is the text after '=' in the second comma-separated part, minus a leading 'v'.
    /// Input without a comma yields its whole text as the name and no version. A missing '=' or an
    /// unparsable version throws, and CheckProcess then drops the process.
    /// </summary>
    private static (string Name, Version? Version) ParseFrameworkName(string? frameworkName)
    {
        if (string.IsNullOrEmpty(frameworkName))
            return (null!, null!);
            
        var parts = frameworkName.Split(',');
        if (parts.Length < 2)
            return (parts[0], null!);
            
        var name = parts[0].TrimStart('.');
        var versionStr = parts[1].Split('=')[1].TrimStart('v');
        
        return (name, System.Version.Parse(versionStr));
    }

    /// <summary>
    /// Opens the .dll at exePath with ".exe" replaced by ".dll". Returns null if the file cannot be
    /// read, has no metadata or has no TargetFrameworkAttribute.
    /// </summary>
    private static string? GetTargetFrameworkSafe(string exePath)
    {
        try
        {

            using var stream = File.OpenRead(exePath.Replace(".exe", ".dll"));
            using var peReader = new System.Reflection.PortableExecutable.PEReader(stream);
            
            if (!peReader.HasMetadata)
                return null;
                
            var metadata = peReader.GetMetadataReader();
            var attributes = metadata.GetCustomAttributes(System.Reflection.Metadata.EntityHandle.AssemblyDefinition);

            foreach (var attrHandle in attributes)
            {
                try
                {
                    var attribute = metadata.GetCustomAttribute(attrHandle);
                    // These casts assume a constructor that references another assembly's type.
                    // When the constructor is defined in this assembly, the cast throws and the
                    // inner catch skips to the next attribute. Only the simple type name is
                    // compared.
                    var memberRef = metadata.GetMemberReference((System.Reflection.Metadata.MemberReferenceHandle)attribute.Constructor);
                    var typeRef = metadata.GetTypeReference((System.Reflection.Metadata.TypeReferenceHandle)memberRef.Parent);
                    
                    var attributeName = metadata.GetString(typeRef.Name);
                    if (attributeName == "TargetFrameworkAttribute")
                    {                       
                        var decodedValue = attribute.DecodeValue(new StringParameterDecoder());
                       
                        return decodedValue.FixedArguments[0].Value?.ToString();
                    }
                }
                catch (Exception)
                {
                }
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Required to read `TargetFrameworkAttribute` 
    private class StringParameterDecoder : System.Reflection.Metadata.ICustomAttributeTypeProvider<object>
    {
        /// <summary>
        /// Every type query returns null or default, because only the decoded argument values are
        /// read, never their types.
        /// </summary>
        public object GetPrimitiveType(System.Reflection.Metadata.PrimitiveTypeCode typeCode) => null!;
        public object GetSystemType() => null!;
        public object GetSZArrayType(object elementType) => null!;

        public object GetTypeFromDefinition(System.Reflection.Metadata.MetadataReader reader,
            System.Reflection.Metadata.TypeDefinitionHandle handle, byte rawTypeKind) => null!;

        public object GetTypeFromReference(System.Reflection.Metadata.MetadataReader reader,
            System.Reflection.Metadata.TypeReferenceHandle handle, byte rawTypeKind) => null!;

        public object GetTypeFromSerializedName(string name) => null!;
        public System.Reflection.Metadata.PrimitiveTypeCode GetUnderlyingEnumType(object type) => default;
        public bool IsSystemType(object type) => false;
    }

    /// <summary>
    /// Every site entry shares the worker's process id and a profiler flag computed once from its
    /// modules. On failure the error is printed and null is returned.
    /// </summary>
    private IList<App> CheckIISProcess(Process process)
    {
        try
        {
            var applications = new List<App>();
            var sites = this.GetIISSitesInfo(process);
            
            var isProfiled = false;
            foreach (ProcessModule module in process.Modules)
            {
                if (module.ModuleName.Contains("ElrolixProfiler", StringComparison.OrdinalIgnoreCase))
                {
                    isProfiled = true;
                    break;
                }
            }

            foreach (var site in sites)
            {
                var frameworkVersion = this.DetermineIISAppFramework(site.PhysicalPath);
                
                var frameworkType = "Unknown";
                // ".NET Framework" is tested first because it also contains ".NET". The fallbacks
                // "Unknown .NET Version" and ".NET Core/5+ (version unknown)" reach the
                // self-contained check, while "Error determining framework" stays "Unknown".
                if (frameworkVersion.Contains(".NET Framework"))
                {
                    frameworkType = "Runtime Dependent";
                }
                else if (frameworkVersion.Contains(".NET"))
                {
                    frameworkType = this.IsIISAppSelfContained(site.PhysicalPath) 
                        ? "Self Contained" 
                        : "Runtime Dependent";
                }

                var app = new App
                {
                    Id = process.Id,
                    Name = $"IIS: {site.SiteName}",
                    DotNetVersion = frameworkVersion,
                    IsProfiled = isProfiled,
                    IsWeb = true,
                    FrameworkType = frameworkType
                };

                applications.Add(app);
            }

            return applications;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error checking IIS process {process.Id}: {ex.Message}");
            
        }
        return null!;
    }

    /// <summary>
    /// The search covers subfolders. A missing or unreadable folder prints the error and gives
    /// false.
    /// </summary>
    private bool IsIISAppSelfContained(string? physicalPath)
    {
        try
        {
            var coreclrExists = Directory.GetFiles(physicalPath!, "coreclr.dll", SearchOption.AllDirectories).Any();
            if (coreclrExists) return true;

            var hostFxrExists = Directory.GetFiles(physicalPath!, "hostpolicy.dll", SearchOption.AllDirectories).Any() &&
                               Directory.GetFiles(physicalPath!, "hostfxr.dll", SearchOption.AllDirectories).Any();
            if (hostFxrExists) return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error checking if IIS app is self-contained: " + ex.Message);
        }

        return false;
    }

    /// <summary>
    /// Takes each application whose pool has a worker with this id, so a site with several such
    /// applications appears once per application. Applications without a root virtual directory
    /// path are skipped.
    /// </summary>
    private List<(string SiteName, string PhysicalPath)> GetIISSitesInfo(Process process)
    {
        var sites = new List<(string, string)>();

        try
        {
            using (var serverManager = new ServerManager())
            {
                foreach (var site in serverManager.Sites)
                {
                    foreach (var app in site.Applications)
                    {
                        var pool = serverManager.ApplicationPools[app.ApplicationPoolName];
                        if (pool != null && 
                            pool.WorkerProcesses.Any(wp => wp.ProcessId == process.Id))
                        {
                            var physicalPath = app.VirtualDirectories["/"]?.PhysicalPath;
                            if (!string.IsNullOrEmpty(physicalPath))
                            {
                                sites.Add((site.Name, physicalPath));
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error getting IIS sites info: " + ex.Message);
        }

        return sites;
    }

    /// <summary>
    /// Returns the first hit in this order: web.config, then the first *.runtimeconfig.json in any
    /// subfolder, then bin assemblies, then "Unknown .NET Version". A null path or any other
    /// exception yields "Error determining framework".
    /// </summary>
    private string DetermineIISAppFramework(string? physicalPath)
    {
        try
        {
            var webConfigPath = Path.Combine(physicalPath!, "web.config");
            if (File.Exists(webConfigPath))
            {
                var webConfigContent = File.ReadAllText(webConfigPath);
                // The pre-check needs the literal text "httpRuntime targetFramework". The regex
                // then takes the first targetFramework value in the file and removes every 'v', so
                // "v4.8" gives ".NET Framework 4.8".
                if (webConfigContent.Contains("httpRuntime targetFramework"))
                {
                    var match = Regex.Match(webConfigContent, @"targetFramework=""([^""]+)""");
                    if (match.Success)
                        return $".NET Framework {match.Groups[1].Value.Replace("v", "")}";
                }
            }

            var runtimeConfigFile = Directory.GetFiles(physicalPath!, "*.runtimeconfig.json", SearchOption.AllDirectories).FirstOrDefault();
            if (runtimeConfigFile != null)
            {
                var runtimeConfigContent = File.ReadAllText(runtimeConfigFile);
                // The value must be digits and dots after exactly one space, so "version": "8.0.0"
                // gives ".NET 8.0.0".
                var match = Regex.Match(runtimeConfigContent, @"""version"": ""([\d\.]+)""");
                if (match.Success)
                    return $".NET {match.Groups[1].Value}";
            }

            var binPath = Path.Combine(physicalPath!, "bin");
            if (Directory.Exists(binPath))
            {
                var aspNetCoreDlls = Directory.GetFiles(binPath, "Microsoft.AspNetCore.*.dll");
                if (aspNetCoreDlls.Any())
                    return ".NET Core/5+ (version unknown)";

                var systemWebDlls = Directory.GetFiles(binPath, "System.Web.dll");
                if (systemWebDlls.Any())
                    return ".NET Framework (version unknown)";
            }

            return "Unknown .NET Version";
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error determining framework version: " + ex.Message);
            return "Error determining framework";
        }
    }
}
