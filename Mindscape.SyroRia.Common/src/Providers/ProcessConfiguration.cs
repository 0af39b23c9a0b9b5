using System.Collections.Generic;
using Mindscape.SyroRia.Common.Model;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Common.Providers
{
  /// <summary>
  /// Stored settings for one process. The lists start empty, so callers can loop over them
  /// without a null check.
  /// </summary>
  public class ProcessConfiguration : IProcessConfiguration
  {
    public ProcessType ProcessType { get; set; }
    public string Identifier { get; set; }
    public string ApiKey { get; set; }
    public bool? Enabled { get; set; }
    public bool Suspended { get; set; }
    public int StartupPeriod { get; set; }
    public bool DebugModeEnabled { get; set; }
    public DataSamplingMethod SamplingMethod { get; set; }
    public string SamplingConfig { get; set; }
    public IList<SamplingOverride> SamplingOverrides { get; set; } = new List<SamplingOverride>();
    public IList<string> UserDefinedBlacklist { get; set; } = new List<string>();
    public IList<LiveBlacklistConfiguration> LiveBlacklists { get; set; } = new List<LiveBlacklistConfiguration>();

    /// <summary>A copy that shares this configuration's lists.</summary>
    public ProcessConfiguration Copy() => (ProcessConfiguration)MemberwiseClone();

    public ISamplingSettingsProvider GetSamplingSettingsProvider()
    {
      return new JsonSamplingSettingsProvider(SamplingMethod, SamplingConfig);
    }
  }
}
