/*
 * Describes simple sampling for display and storage. With SampleAmount 1 and SampleBucketSize 10,
 * Description reads "1 of every 10 traces".
 */
using Mindscape.SyroRia.Common.Model;
using Newtonsoft.Json;

namespace Mindscape.SyroRia.Common.SamplingModes
{
    /// <summary>
    /// Keeps SampleAmount traces out of every SampleBucketSize.
    /// </summary>
    public class SimpleSamplingSettings : ISamplingSettings
    {
        public int SampleAmount { get; set; }
        public int SampleBucketSize { get; set; }

        public DataSamplingMethod SamplingMethod => DataSamplingMethod.Simple;

        public string Description => $"{SampleAmount} of every {SampleBucketSize} traces";

        public string GetJsonSettings()
        {
            // The anonymous type names the JSON keys, giving for example
            // {"SampleAmount":1,"SampleBucketSize":10}.
            return JsonConvert.SerializeObject(new { SampleAmount, SampleBucketSize });
        }
    }
}
