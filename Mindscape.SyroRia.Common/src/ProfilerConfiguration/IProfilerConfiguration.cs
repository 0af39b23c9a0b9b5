/*
 * One profiler configuration, found by Identifier. Identifier, Name and CanModify are read-only,
 * while state, API key, startup period, debug mode and sampling settings can be set.
 */
using Mindscape.SyroRia.Common.Model;

namespace Mindscape.SyroRia.Common.ProfilerConfiguration
{
    public interface IProfilerConfiguration
    {
        string Identifier { get; }
        string Name { get; }
        bool IsEnabled { get; set; }
        bool IsSuspended { get; set; }
        bool CanModify { get; }
        string ApiKey { get; set; }
        int StartupPeriod { get; set; }
        bool DebugMode { get; set; }
        ISamplingSettings SamplingSettings { get; set; }
    }
}
