/*
 * Names the commands AgentConnector sends as plain text to the agent's local port. When a command
 * has arguments, they follow the name, separated by pipes.
 */
namespace Mindscape.SyroRia.Common.Agent
{
    public class AgentCommand
    {
        public const string Status = "Status";
        public const string Register = "Register";
        public const string DeRegister = "DeRegister";
        /// <summary>
        /// The text sent is GetAgentInfo, which is shorter than the constant's name.
        /// </summary>
        public const string GetAgentInformation = "GetAgentInfo";
        public const string RefreshConfiguration = "RefreshConfiguration";
        public const string ReloadApiSettings = "ReloadApiSettings";
        public const string SetLogLevel = "SetLogLevel";
        public const string SetTraceFolder = "SetTraceFolder";
        public const string DebugDump = "DebugDump";
        public const string DebugStats = "DebugStats";
    }
}
