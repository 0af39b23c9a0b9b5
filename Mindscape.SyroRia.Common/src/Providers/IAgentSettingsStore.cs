/*
 * Holds the agent's settings: its id, default API key, registration status, and per-process
 * configurations addressed by ProcessType and identifier. Configurations come out as
 * IProcessConfiguration but go in as IProfilerConfiguration, or through narrower setters for
 * sampling, blacklists, and enabled and suspended state. Reload, SaveChanges and ResetAgentId act
 * on the store as a whole, and SettingsReloaded is its only event.
 */
using System;
using System.Collections.Generic;
using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Common.Providers
{
    public interface IAgentSettingsStore
    {
        Guid AgentId { get; }
        string DefaultApiKey { get; set; }
        RegistrationStatus RegistrationStatus { get; set; }

        IProcessConfiguration GetConfiguration(ProcessType processType, string identifier);

        IProcessConfiguration[] GetConfigurations(ProcessType processType);

        IProcessConfiguration[] GetAllConfigurations();

        void SetConfiguration(ProcessType processType, IProfilerConfiguration configuration);
        void SetSamplingConfiguration(ProcessType processType, string identifier, ISamplingSettings samplingSettings, IList<SamplingOverride> samplingOverrides);
        void SetLiveBlacklists(ProcessType processType, string identifier, IEnumerable<LiveBlacklistConfiguration> liveBlacklists);
        void SetUserDefinedBlacklist(ProcessType processType, string identifier, IEnumerable<string> userDefinedBlacklist);
        void SetEnabled(ProcessType processType, string identifier, bool enabled);
        void SetSuspendedStatus(ProcessType processType, string identifier, bool suspended);
        bool IsSuspended(ProcessType processType, string identifier);

        void Reload();
        void SaveChanges();
        void ResetAgentId();

        event EventHandler SettingsReloaded;
    }
}
