using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Common.SamplingModes;

namespace Mindscape.SyroRia.Common.Providers
{
  /// <summary>
  /// Builds sampling settings from stored values; a missing provider or value takes the default.
  /// </summary>
  public class SamplingSettingsFactory
  {
    private static readonly SamplingSettingsFactory Instance = new SamplingSettingsFactory();

    public static SamplingSettingsFactory GetInstance()
    {
      return Instance;
    }

    /// <summary>
    /// Defaults to keeping every trace.
    /// </summary>
    public SimpleSamplingSettings CreateSimpleSamplingSettings(ISamplingSettingsProvider samplingSettingsProvider)
    {
      return new SimpleSamplingSettings
      {
        SampleAmount = samplingSettingsProvider?.GetSamplingSetting<int>(SamplingSettingName.SampleAmount) ?? 1,
        SampleBucketSize = samplingSettingsProvider?.GetSamplingSetting<int>(SamplingSettingName.SampleBucketSize) ?? 1
      };
    }

    /// <summary>
    /// Defaults to ten traces of each name per minute.
    /// </summary>
    public TraceThumbprintSamplingSettings CreateTraceThumbprintSamplingSettings(ISamplingSettingsProvider samplingSettingsProvider)
    {
      return new TraceThumbprintSamplingSettings
      {
        SampleAmount = samplingSettingsProvider?.GetSamplingSetting<int>(SamplingSettingName.SampleAmount) ?? 10,
        SampleIntervalAmount = samplingSettingsProvider?.GetSamplingSetting<int>(SamplingSettingName.SampleIntervalAmount) ?? 1,
        SampleIntervalOption = samplingSettingsProvider?.GetSamplingSetting<SamplingOption>(SamplingSettingName.SampleIntervalOption) ?? SamplingOption.Minutes
      };
    }
  }
}
