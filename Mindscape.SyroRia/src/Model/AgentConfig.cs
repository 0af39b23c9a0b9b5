/*
 * Data classes for agents: registration details, queued messages, registration status, and
 * per-application settings that hold sampling settings and a blacklist. AgentMessage and
 * AgentSettingsResponse are the types IAgentManagementService returns. The only logic is
 * SamplingSettings.ToISamplingSettings, which turns the default sampling values into one of two
 * ISamplingSettings implementations.
 */
using System;
using System.Collections.Generic;
using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Common.SamplingModes;
using Mindscape.SyroRia.Services.Messaging;

namespace Mindscape.SyroRia.Model
{
    public class AgentApplicationSettings
    {
        public SamplingSettings Sampling { get; set; }
        public List<string> Blacklist { get; set; }
    }

    public class AgentDetail
    {
        public AgentDetail()
        {
            // Starts as an empty dictionary so entries can be added without a null check.
            SystemInformation = new Dictionary<string, object>();
        }

        public Guid Id { get; set; }
        public string RegistrationHash { get; set; }
        public string HostName { get; set; }
        public string HostIP { get; set; }
        public Dictionary<string, object> SystemInformation { get; set; }
        public string HostTags { get; set; }
        public string AgentVersion { get; set; }
    }

    public class AgentMessage
    {
        public long Id { get; set; }
        public string ApplicationApiKey { get; set; }
        public MessageType MessageType { get; set; }
        public string MessageData { get; set; }
        public string Response { get; set; }
    }

    public class AgentRegistrationStatus
    {
        public RegistrationStatus Status { get; set; }
    }

    public class AgentSettingsResponse
    {
        public Dictionary<string, AgentApplicationSettings> ApplicationSettings { get; set; }
    }

    public class SamplingDefaults
    {
        public SamplingOption SampleOption { get; set; }
        public int SampleAmount { get; set; }
        public int SampleBucketSize { get; set; }
    }

    public class SamplingSettings
    {
        public SamplingDefaults DefaultSettings { get; set; }
        public List<SamplingOverride> Overrides { get; set; }

        /// <summary>
        /// DefaultSettings must be non-null, since it is dereferenced without a check.
        /// </summary>
        public ISamplingSettings ToISamplingSettings()
        {
            // The enum's default value selects simple sampling, copying amount and bucket size;
            // any other option selects thumbprint sampling.
            if (DefaultSettings.SampleOption == default(SamplingOption))
            {
                return new SimpleSamplingSettings
                {
                    SampleAmount = DefaultSettings.SampleAmount,
                    SampleBucketSize = DefaultSettings.SampleBucketSize
                };
            }
            // The bucket size becomes the interval amount and the option is kept as the interval
            // option, e.g. amount 5 and bucket 100 give SampleAmount 5 and SampleIntervalAmount
            // 100.
            return new TraceThumbprintSamplingSettings()
            {
                SampleAmount = DefaultSettings.SampleAmount,
                SampleIntervalAmount = DefaultSettings.SampleBucketSize,
                SampleIntervalOption = DefaultSettings.SampleOption
            };
        }

    }
}
