/*
 * Describes per-trace-name rate sampling and turns its stored amount and unit into the TimeSpan
 * that Interval returns.
 */
using System;
using Mindscape.SyroRia.Common.Model;
using Newtonsoft.Json;

namespace Mindscape.SyroRia.Common.SamplingModes
{
    /// <summary>
    /// Keeps SampleAmount traces of each trace name per interval.
    /// </summary>
    public class TraceThumbprintSamplingSettings : ISamplingSettings
    {
        public int SampleAmount { get; set; }
        public int SampleIntervalAmount { get; set; }
        public SamplingOption SampleIntervalOption { get; set; }

        /// <summary>
        /// Traces is no time unit, so it counts as minutes here.
        /// </summary>
        public TimeSpan Interval
        {
            get
            {
                // Only Seconds and Hours get their own unit, and every other option falls through
                // to minutes. For example, an amount of 30 gives 30 seconds with Seconds, 30 hours
                // with Hours and 30 minutes with Minutes.
                switch (SampleIntervalOption)
                {
                    case SamplingOption.Seconds:
                        return TimeSpan.FromSeconds(SampleIntervalAmount);
                    case SamplingOption.Hours:
                        return TimeSpan.FromHours(SampleIntervalAmount);
                    default:
                        return TimeSpan.FromMinutes(SampleIntervalAmount);
                }
            }
        }

        public DataSamplingMethod SamplingMethod => DataSamplingMethod.Thumbprint;

        /// <summary>
        /// The option prints by its enum name, as in "10 per 1 Minutes for each trace name".
        /// </summary>
        public string Description => $"{SampleAmount} per {SampleIntervalAmount} {SampleIntervalOption} for each trace name";

        public string GetJsonSettings()
        {
            // With no converter configured, Newtonsoft writes SampleIntervalOption as its numeric
            // enum value.
            return JsonConvert.SerializeObject(new { SampleAmount, SampleIntervalAmount, SampleIntervalOption });
        }
    }
}
