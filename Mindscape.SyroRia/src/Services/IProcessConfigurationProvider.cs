/*
 * Per-process lookups keyed by an integer process id: a configuration object, a process name, and
 * a ProcessType with both a getter and a setter method.
 */
using Mindscape.SyroRia.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Services
{
    public interface IProcessConfigurationProvider
    {
        IProcessConfiguration GetConfigurationForProcess(int processId);
        ProcessType GetProcessTypeById(int processId);
        void SetProcessTypeById(int processId, ProcessType processType);
        string GetProcessNameById(int processId);
    }
}
