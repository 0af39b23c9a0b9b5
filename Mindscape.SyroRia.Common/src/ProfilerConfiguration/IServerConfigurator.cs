/*
 * Offers the same operations as IConfigurationProvider, but every call names the ProcessType it
 * targets, so one object covers several process types. CanProfile and the three Supports methods
 * report what can be done for each process type. The two getters take an optional reload flag that
 * defaults to false, and each operation returns a bool.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Common.ProfilerConfiguration
{
    public interface IServerConfigurator
    {
        bool CanProfile(ProcessType processType);
        IList<IProfilerConfiguration> GetConfigurations(ProcessType processType, bool reload = false);
        IProfilerConfiguration GetConfiguration(ProcessType processType, string identifier, bool reload = false);
        bool Enable(ProcessType processType, IProfilerConfiguration configuration);
        bool Disable(ProcessType processType, IProfilerConfiguration configuration);
        bool Restart(ProcessType processType, IProfilerConfiguration configuration);
        bool Suspend(ProcessType processType, IProfilerConfiguration configuration);
        bool Resume(ProcessType processType, IProfilerConfiguration configuration);

        bool SupportsEnableDisable(ProcessType processType);
        bool SupportsSuspendResume(ProcessType processType);
        bool SupportsRestart(ProcessType processType);
    }
}
