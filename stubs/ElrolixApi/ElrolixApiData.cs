// Stand-in for the product's cloud API (the Elrolix API): the data file it answers from.
using System.Collections.Generic;
using System.IO;
using Mindscape.Elrolix.APM.Messages.Binary;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.ElrolixApi
{
    /// <summary>
    /// What the stand-in knows at its start: the accepted API keys, the settings and queued messages per
    /// key, agents already registered elsewhere, and the instance metadata it serves.
    /// </summary>
    public class ElrolixApiData
    {
        public List<string> ApiKeys { get; set; } = new List<string>();

        /// <summary>
        /// Per API key, the application settings answered by POST /agent/settings
        /// ({ "Sampling": { "DefaultSettings": {...}, "Overrides": [...] }, "Blacklist": [...] }).
        /// </summary>
        public Dictionary<string, JToken> Settings { get; set; } = new Dictionary<string, JToken>();

        /// <summary>
        /// Per API key, the messages queued for the agent's next poll.
        /// </summary>
        public Dictionary<string, List<ApiMessage>> Messages { get; set; } = new Dictionary<string, List<ApiMessage>>();

        /// <summary>
        /// Agent id to host name of agents registered before the start; the same id from another host
        /// clashes (409).
        /// </summary>
        public Dictionary<string, string> Agents { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// AWS instance metadata: path under meta-data/ (e.g. "placement/availability-zone") to its value.
        /// </summary>
        public Dictionary<string, string> AwsMetadata { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// The Azure instance metadata document ({ "compute": {...}, "network": {...} }).
        /// </summary>
        public JObject AzureMetadata { get; set; }

        public static ElrolixApiData Load(string path)
        {
            return JsonConvert.DeserializeObject<ElrolixApiData>(File.ReadAllText(path)) ?? new ElrolixApiData();
        }
    }

    /// <summary>
    /// A message to the agent in the shape of the agent's AgentMessage; MessageType is the name of the
    /// agent's MessageType (Stats, Shutdown, BlacklistUpdate, SamplingSettingsUpdate).
    /// </summary>
    public class ApiMessage
    {
        public long Id { get; set; }
        public string ApplicationApiKey { get; set; }
        public string MessageType { get; set; }
        public string MessageData { get; set; }
        public string Response { get; set; }
    }

    public class AgentRegistration
    {
        public string ApiKey { get; set; }
        public string HostName { get; set; }
        public JObject Detail { get; set; }
    }

    public class ReceivedBundle
    {
        public string ApiKey { get; set; }
        public string AgentId { get; set; }
        public DetailsBundle Bundle { get; set; }
        public string File { get; set; }
    }

    public class ReceivedObject
    {
        public string Bucket { get; set; }
        public string Key { get; set; }
        public string File { get; set; }
        public string ETag { get; set; }
    }
}
