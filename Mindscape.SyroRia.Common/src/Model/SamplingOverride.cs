using System;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common.Providers;
using Newtonsoft.Json;

namespace Mindscape.SyroRia.Common.Model
{
    /// <summary>
    /// Sampling for the traces of one name, in place of the process's own sampling. Its settings
    /// carry the JSON keys JsonSamplingSettingsProvider reads, and are read back through it.
    /// </summary>
    public class SamplingOverride : ISamplingOverride, ISamplingSettingsProvider
    {
        /// <summary>
        /// The wildcarded display name of the traces this override applies to, e.g. "GET /home".
        /// </summary>
        public string Name { get; set; }
        public DataSamplingMethod SamplingMethod { get; set; }
        public int? SampleAmount { get; set; }
        public int? SampleBucketSize { get; set; }
        public SamplingOption? SampleIntervalOption { get; set; }
        public int? SampleIntervalAmount { get; set; }

        /// <summary>
        /// Names compare without regard to case.
        /// </summary>
        public bool IsMatching(DetailsBundle trace)
        {
            return string.Equals(trace?.PrimaryTrace?.WildcardedDisplayName, Name, StringComparison.OrdinalIgnoreCase);
        }

        public T? GetSamplingSetting<T>(SamplingSettingName settingName) where T : struct
        {
            return new JsonSamplingSettingsProvider(SamplingMethod, JsonConvert.SerializeObject(this)).GetSamplingSetting<T>(settingName);
        }
    }
}
