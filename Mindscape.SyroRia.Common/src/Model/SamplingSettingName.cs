/*
 * Keys passed to ISamplingSettingsProvider.GetSamplingSetting; Unknown is value zero.
 */
namespace Mindscape.SyroRia.Common.Model
{
    public enum SamplingSettingName
    {
        Unknown,
        SampleAmount,
        SampleBucketSize,
        SampleIntervalOption,
        SampleIntervalAmount
    }
}
