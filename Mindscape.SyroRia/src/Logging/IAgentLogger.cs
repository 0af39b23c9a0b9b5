/*
 * Logging contract implemented by the console and file agent loggers. It adds keyed,
 * level-filtered messages, tags, custom data and a write-only agent id to ILogger.
 */
using Mindscape.SyroRia.Common.Logging;

namespace Mindscape.SyroRia.Logging
{
    public interface IAgentLogger : ILogger
    {
        string AgentId { set; }
        LogLevel LogLevel { get; set; }

        void Log(string key, LogLevel level, string message);

        void AddTag(string tag);
        void AddCustomData(string key, string value);
    }
}
