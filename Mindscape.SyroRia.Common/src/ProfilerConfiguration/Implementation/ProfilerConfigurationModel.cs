/*
 * Holds one profiled application's settings for the configuration providers. The constructor sets
 * the name equal to the identifier and selects one-of-one simple sampling, and LoadFrom overwrites
 * these with stored values when the store has an entry.
 */
using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.SyroRia.Common.SamplingModes;

namespace Mindscape.SyroRia.Common.ProfilerConfiguration.Implementation
{
    /// <summary>
    /// A profiled application as the settings store holds it.
    /// </summary>
    public class ProfilerConfigurationModel : IProfilerConfiguration
    {
        public ProfilerConfigurationModel(string identifier)
        {
            Identifier = identifier;
            Name = identifier;
            CanModify = true;
            // Keeps one trace out of every one, the same values as the factory's simple default.
            SamplingSettings = new SimpleSamplingSettings { SampleAmount = 1, SampleBucketSize = 1 };
        }

        public string Identifier { get; }
        public string Name { get; protected set; }
        public bool IsEnabled { get; set; }
        public bool IsSuspended { get; set; }
        public bool CanModify { get; protected set; }
        public string ApiKey { get; set; }
        public int StartupPeriod { get; set; }
        public bool DebugMode { get; set; }
        public ISamplingSettings SamplingSettings { get; set; }

        /// <summary>
        /// Takes the stored values, if there are any. Thumbprint sampling is read as such; no
        /// stored method keeps every trace, as the agent's sampler does.
        /// </summary>
        public void LoadFrom(IProcessConfiguration stored)
        {
            if (stored == null)
            {
                return;
            }

            // Enabled is nullable in the store, and null counts as not enabled, the same as false.
            IsEnabled = stored.Enabled == true;
            IsSuspended = stored.Suspended;
            ApiKey = stored.ApiKey;
            StartupPeriod = stored.StartupPeriod;
            DebugMode = stored.DebugModeEnabled;
            var factory = SamplingSettingsFactory.GetInstance();
            // Both branches build their provider from the stored SamplingMethod and the
            // SamplingConfig text. Any other stored method leaves the current SamplingSettings
            // untouched.
            if (stored.SamplingMethod == DataSamplingMethod.Thumbprint)
                SamplingSettings = factory.CreateTraceThumbprintSamplingSettings(stored.GetSamplingSettingsProvider());
            else if (stored.SamplingMethod == DataSamplingMethod.Simple)
                SamplingSettings = factory.CreateSimpleSamplingSettings(stored.GetSamplingSettingsProvider());
        }
    }
}
