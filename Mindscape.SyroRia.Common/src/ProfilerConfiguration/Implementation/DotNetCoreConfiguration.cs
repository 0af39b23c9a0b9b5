using System.Diagnostics;

namespace Mindscape.SyroRia.Common.ProfilerConfiguration.Implementation
{
    /// <summary>
    /// A .NET Core application, named by its entry assembly (e.g. "MyApp.dll"), with the process
    /// that runs it if one does.
    /// </summary>
    public class DotNetCoreConfiguration : ProfilerConfigurationModel
    {
        public DotNetCoreConfiguration(string identifier, Process process) : base(identifier)
        {
            ProcessId = process?.Id;
        }

        public int? ProcessId { get; }

        public string Status => ProcessId.HasValue ? "Running" : "Not running";
    }
}
