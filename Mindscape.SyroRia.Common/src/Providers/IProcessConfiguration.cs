/*
 * A read view of one process configuration, addressed by ProcessType and Identifier; ProcessType
 * is its only settable member. Enabled is nullable, so it can be left unset as well as true or
 * false. Sampling data is available both raw and through GetSamplingSettingsProvider.
 */
using System.Collections.Generic;
using Mindscape.SyroRia.Common.Model;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Common.Providers
{
    public interface IProcessConfiguration
    {
        ProcessType ProcessType { get; set; }
        string Identifier { get; }
        string ApiKey { get; }
        bool? Enabled { get; }
        bool Suspended { get; }
        int StartupPeriod { get; }
        bool DebugModeEnabled { get; }
        DataSamplingMethod SamplingMethod { get; }
        string SamplingConfig { get; }
        IList<SamplingOverride> SamplingOverrides { get; }
        IList<string> UserDefinedBlacklist { get; }
        IList<LiveBlacklistConfiguration> LiveBlacklists { get; }

        ISamplingSettingsProvider GetSamplingSettingsProvider();
    }
}
