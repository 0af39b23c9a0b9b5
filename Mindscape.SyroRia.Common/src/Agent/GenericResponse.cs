using Newtonsoft.Json;

namespace Mindscape.SyroRia.Common.Agent
{
    /// <summary>
    /// The reply to ReloadApiSettings, also built locally when the socket fails.
    /// </summary>
    public class GenericResponse
    {
        public bool Success { get; set; }

        /// <summary>
        /// The agent sends this as ResultMessage.
        /// </summary>
        [JsonProperty("ResultMessage")]
        public string Message { get; set; }
    }
}
