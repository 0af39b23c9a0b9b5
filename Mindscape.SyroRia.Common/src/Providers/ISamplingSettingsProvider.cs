/*
 * Reads typed sampling settings by name, returning a nullable value type, so a setting can come
 * back as null.
 */
using Mindscape.SyroRia.Common.Model;

namespace Mindscape.SyroRia.Common.Providers
{
    public interface ISamplingSettingsProvider
    {
        DataSamplingMethod SamplingMethod { get; }
        T? GetSamplingSetting<T>(SamplingSettingName settingName) where T:struct;
    }
}
