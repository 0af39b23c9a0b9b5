namespace Mindscape.SyroRia.Common.Diagnostics
{
    /// <summary>
    /// The outcome of AgentStatus.RunStatusChecks: one flag and one message for each check.
    /// </summary>
    public class AgentStatusResult
    {
        public bool AgentConnected { get; set; }
        public string AgentStatusMessage { get; set; }

        public bool ApiConnected { get; set; }
        public string ApiStatusMessage { get; set; }

        public bool ApiKeyValid { get; set; }
        public string ApiKeyStatusMessage { get; set; }

        public bool ProfilerX86Found { get; set; }
        public string ProfilerX86StatusMessage { get; set; }

        public bool ProfilerX64Found { get; set; }
        public string ProfilerX64StatusMessage { get; set; }
    }
}
