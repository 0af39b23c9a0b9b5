/*
 * Reads profiler configurations from one source and changes their state, with
 * LoadConfigurationData as a separate load step. The three Supports flags pair with Enable and
 * Disable, Suspend and Resume, and Restart, and each of these operations returns a bool.
 */
using System.Collections.Generic;

namespace Mindscape.SyroRia.Common.ProfilerConfiguration
{
    public interface IConfigurationProvider
    {
        bool SupportsEnableDisable { get; }
        bool SupportsSuspendResume { get; }
        bool SupportsRestart { get; }

        void LoadConfigurationData();
        IList<IProfilerConfiguration> GetAllConfigurations();
        IProfilerConfiguration GetConfiguration(string identifier);
        bool Enable(IProfilerConfiguration configuration);
        bool Disable(IProfilerConfiguration configuration);
        bool Suspend(IProfilerConfiguration configuration);
        bool Resume(IProfilerConfiguration configuration);
        bool Restart(IProfilerConfiguration configuration);
    }
}
