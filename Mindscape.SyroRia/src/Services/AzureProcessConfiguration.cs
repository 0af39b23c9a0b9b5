using System;
using System.Collections.Concurrent;
using System.Linq;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Services
{
  // for the Azure AggregatorAgent Extension .NET & Core apps are always listed in W3SVC log events as w3wp.exe
  // so we have extra logic to detect when .NET core is being used and override ProcessType
  public class AzureProcessConfiguration : ProcessConfigurationProviderBase
  {
    private readonly IAgentSettingsStore _agentSettingsStore;
    private readonly ConcurrentDictionary<int, IProcessConfiguration> _processConfigurationByProcessId = new ConcurrentDictionary<int, IProcessConfiguration>();

    public AzureProcessConfiguration(IAgentSettingsStore agentSettingsStore)
    {
      _agentSettingsStore = agentSettingsStore;
    }

    public override IProcessConfiguration GetConfigurationForProcess(int processId)
    {
      // A cached configuration is returned without reloading the store, so later settings changes
      // are not seen for a process already cached.
      if (this._processConfigurationByProcessId.ContainsKey(processId))
        return this._processConfigurationByProcessId[processId];

      this._agentSettingsStore.Reload();

      var processType = this.GetProcessTypeById(processId);

      // Every process shares the first IIS configuration. This throws if the store holds none.
      // Each gets a copy of it, so the type set below stays out of the store, which keeps IIS.
      var configuration = ((ProcessConfiguration)this._agentSettingsStore.GetConfigurations(ProcessType.IIS).First()).Copy();
      configuration.ProcessType = processType; // override ProcessType setting with determined ProcessType

      // If another thread added an entry first, that entry is kept and is the one returned.
      this._processConfigurationByProcessId.AddOrUpdate(processId, configuration, (i, pc) => pc);

      return this._processConfigurationByProcessId[processId];
    }

    protected override ProcessType GetProcessTypeByIdRaw(int processId)
    {
      var processName = this.GetProcessNameById(processId);
      // Only a process named w3wp is treated as IIS. Any other process, and one whose name cannot
      // be read, is treated as .NET Core.
      if (processName != null && processName == "w3wp")
        return ProcessType.IIS; // there is nothng in Azure App Service that supports running .NET Framework applications outside w3wp.exe
      return ProcessType.DotNetCore; // we can make processName.Contains("dotnet") the condition, but defaulting to .NET Core in Azure saves a call to GetProcessNameById()
    }

    public override void SetProcessTypeById(int processId, ProcessType processType)
    {
      // Only IIS and DotNetCore are valid in this environment; any other type is stored as
      // DotNetCore.
      if (processType == ProcessType.IIS || processType == ProcessType.DotNetCore)
        base.SetProcessTypeById(processId, processType);
      else
        base.SetProcessTypeById(processId, ProcessType.DotNetCore);
    }
  }
}
