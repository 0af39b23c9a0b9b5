/*
 * Finds the profiler DLL and the startup hook on disk by checking a list of root folders in order
 * and returning the first existing path, or null when none matches. The roots are fixed when the
 * object is built: the Program Files folders by default, one site-extension folder under the Azure
 * home directory when inAzure is set, or a list passed in directly. Profiler lookups build
 * root\Elrolix\ElrolixProfiler\latest\<bitness>\<dll>, and the debug flag swaps the DLL name.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Mindscape.SyroRia.Common.ProfilerConfiguration;

public class ProfilerLocator
{
    private readonly string[] _defaultProfilerSearchRoots;

    private const string ProfilerName = "ElrolixProfiler.dll";
    private const string DebugProfilerName = "ElrolixProfilerd.dll";
    private const string LatestSymlinkFolderName = "latest";
    private const string StartupHookName = "Elrolix.Apm.StartupHook.dll";
    private const string LowOverheadFolderName = "LowOverhead";

    public ProfilerLocator()
    {
        // Environment.ExpandEnvironmentVariables leaves an undefined variable unexpanded, so such
        // a root simply fails every existence check; repeated roots only repeat a check.
        _defaultProfilerSearchRoots =
        [
            Environment.ExpandEnvironmentVariables("%ProgramW6432%"),
            Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%"),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        ];
    }

    /// <summary>
    /// In Azure the profiler sits in the agent's site extension under the home directory.
    /// </summary>
    public ProfilerLocator(Version agentVersion, bool inAzure = false) : this()
    {
        if (inAzure)
        {
            // Replaces the default roots rather than adding to them, so outside the extension
            // folder nothing is searched.
            _defaultProfilerSearchRoots = [Path.Combine(AzureConfigurationHelper.GetHomeDirectory(), "SiteExtensions", "Elrolix.AzureAppService.Extension")];
        }
    }

    internal ProfilerLocator(string[] profilerSearchRoots)
    {
        // Used as given; the array order is the search priority.
        _defaultProfilerSearchRoots = profilerSearchRoots;
    }

    /// <summary>
    /// lowOverhead picks the low-overhead build, kept in a LowOverhead folder beside the bitness
    /// folders.
    /// </summary>
    public string? DiscoverLatestProfilerX64DllPath(bool debug = false, bool lowOverhead = false)
    {
        return DiscoverLatestProfilerDllPath(_defaultProfilerSearchRoots, true, debug, lowOverhead);
    }

    public string? DiscoverLatestProfilerX86DllPath(bool debug = false, bool lowOverhead = false)
    {
        return DiscoverLatestProfilerDllPath(_defaultProfilerSearchRoots, false, debug, lowOverhead);
    }

    public string? DiscoverStartupHookPath()
    {
        foreach (var searchRoot in _defaultProfilerSearchRoots)
        {
            // The hook sits under Elrolix\SyroRia\Agent3 with no bitness folder, so one path
            // serves both 32-bit and 64-bit pools.
            var path = Path.Combine(searchRoot, "Elrolix", "SyroRia", "Agent3", StartupHookName);
            if (File.Exists(path))
            {
                return path;
            }
        }

        return null;
    }

    private string? DiscoverLatestProfilerDllPath(IEnumerable<string> searchRoots, bool x64, bool debug, bool lowOverhead)
    {
        var bitness = x64 ? "x64" : "x86";
        if (lowOverhead)
        {
            // For example, x64 with lowOverhead gives "LowOverhead\x64", so the file checked is
            // ...\latest\LowOverhead\x64\ElrolixProfiler.dll.
            bitness = Path.Combine(LowOverheadFolderName, bitness);
        }

        foreach (var profilerSearchRoot in searchRoots)
        {
            var path = DiscoverProfiler(profilerSearchRoot, bitness, debug);
            // The first root holding the DLL wins; later roots are not checked.
            if (path != null) return path;
        }

        return null;
    }
    
    /// <summary>
    /// Expects root\Elrolix\ElrolixProfiler\latest\&lt;bitness&gt;\&lt;dll&gt;. Only the "latest"
    /// folder is checked, and versioned folders are not scanned.
    /// </summary>
    internal string? DiscoverProfiler(string root, string bitness, bool debug)
    {
        var profilerRootDirectory = new DirectoryInfo(Path.Combine(root, "Elrolix", "ElrolixProfiler"));
        // A root without the install folder is skipped before any DLL path is built.
        if (!profilerRootDirectory.Exists)
        {
            return null;
        }
        return GetLatestProfilerPath(profilerRootDirectory.FullName, bitness, debug);
    }

    private FileInfo BuildProfilerDllFileInfo(string directoryPath, string bitness, bool debug)
    {
        var dllName = debug
            ? DebugProfilerName
            : ProfilerName;
        return new FileInfo(Path.Combine(directoryPath, bitness, dllName));
    }

    private string? GetLatestProfilerPath(string profilerRootDirectoryPath, string bitness, bool debug)
    {
        var latestSymlinkDirectoryPath = Path.Combine(profilerRootDirectoryPath, LatestSymlinkFolderName);
        var dllFileInfo = BuildProfilerDllFileInfo(latestSymlinkDirectoryPath, bitness, debug);
        // FileInfo.Exists is false for a directory of that name as well as for a missing file.
        if (dllFileInfo.Exists)
        {
            return dllFileInfo.FullName;
        }
        return null;
    }
}
