/*
 * Shows setup instructions for one .NET Core process by filling bracketed placeholders in the
 * window's text. ConfigureForProcess works out the profiler DLL paths for the given agent version,
 * both the normal and the low-overhead variants, along with the blacklist file path. It then walks
 * every Run in the logical tree and replaces each placeholder token it finds. It must be called
 * after construction and before the window is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Mindscape.SyroRia.Common.Diagnostics;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Mindscape.SyroRia.Common.ProfilerConfiguration.Implementation;
using Mindscape.SyroRia.Common.SamplingModes;
using Mindscape.SyroRia.Common.Utilities;

namespace PrivaZa
{
    /// <summary>
    /// Interaction logic for DotNetCoreInstructionsWindow.xaml.
    /// </summary>
    public partial class DotNetCoreInstructionsWindow
    {
        public DotNetCoreInstructionsWindow()
        {
            InitializeComponent();
        }

        public void ConfigureForProcess(IProfilerConfiguration profilerConfiguration, Mindscape.SyroRia.Common.IAgentConfiguration agentConfiguration, Version agentVersion)
        {
            var profilerLocator = new ProfilerLocator(agentVersion);
            var dotNetProfilerX86Path = profilerLocator.DiscoverLatestProfilerX86DllPath();
            var dotNetProfilerX64Path = profilerLocator.DiscoverLatestProfilerX64DllPath();
            // The (false, true) arguments ask the locator for the low-overhead builds, as opposed
            // to the default profiler paths found just above.
            var lowOverheadModeProfilerX86Path = profilerLocator.DiscoverLatestProfilerX86DllPath(false, true);
            var lowOverheadModeProfilerX64Path = profilerLocator.DiscoverLatestProfilerX64DllPath(false, true);
            // The blacklist path depends on both the agent configuration and the process's API
            // key.
            var blacklistPath = BlacklistUtils.GetBlacklistFilePath(agentConfiguration, profilerConfiguration.ApiKey);

            // Each check is independent, so a Run holding several tokens gets all of them
            // replaced. A token that appears more than once in a Run is replaced at every
            // occurrence by string.Replace.
            foreach (var run in FindChildren<Run>(this))
            {
                if (run.Text.Contains("[ProfiledAssemblyName]"))
                {
                    run.Text = run.Text.Replace("[ProfiledAssemblyName]", profilerConfiguration.Identifier);
                }
                if (run.Text.Contains("[ElrolixProfilerX86Path]"))
                {
                    run.Text = run.Text.Replace("[ElrolixProfilerX86Path]", dotNetProfilerX86Path);
                }
                if (run.Text.Contains("[ElrolixProfilerX64Path]"))
                {
                    run.Text = run.Text.Replace("[ElrolixProfilerX64Path]", dotNetProfilerX64Path);
                }
                if (run.Text.Contains("[BlacklistFilePath]"))
                {
                    run.Text = run.Text.Replace("[BlacklistFilePath]", blacklistPath);
                }
                if (run.Text.Contains("[ConfiguredStartupPeriod]"))
                {
                    // The startup period is written as a plain integer, for example 60.
                    run.Text = run.Text.Replace("[ConfiguredStartupPeriod]", profilerConfiguration.StartupPeriod.ToString());
                }
                if (run.Text.Contains("[LowOverheadModeProfilerx86Path]"))
                {
                    run.Text = run.Text.Replace("[LowOverheadModeProfilerx86Path]", lowOverheadModeProfilerX86Path);
                }
                if (run.Text.Contains("[LowOverheadModeProfilerx64Path]"))
                {
                    run.Text = run.Text.Replace("[LowOverheadModeProfilerx64Path]", lowOverheadModeProfilerX64Path);
                }
            }
        }

        /// <summary>
        /// A lazy depth-first search of the logical tree. A matching node is yielded before its own
        /// children are searched. A null root yields nothing.
        /// </summary>
        static IEnumerable<T> FindChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                // GetChildren can return non-visual objects such as strings. The list is copied
                // first, so changes the caller makes while consuming this lazy sequence do not
                // disturb the loop.
                foreach (var child in LogicalTreeHelper.GetChildren(depObj).Cast<object>().ToList())
                {
                    if (child is T match)
                    {
                        yield return match;
                    }

                    // Children that are not DependencyObjects, such as plain strings, are skipped
                    // for recursion.
                    var childDepObj = child as DependencyObject;
                    if (childDepObj != null)
                    {
                        foreach (var childOfChild in FindChildren<T>(childDepObj))
                        {
                            yield return childOfChild;
                        }
                    }
                }
            }
        }
    }
}
