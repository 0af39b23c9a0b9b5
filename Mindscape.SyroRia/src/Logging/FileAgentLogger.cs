/*
 * Adds tags, custom data and an agent id to the base file logger so they go with every logged
 * exception. It also writes keyed, level-filtered messages through the base Log. Setting AgentId
 * records the id as a tag as well.
 */
using System;
using System.Collections.Generic;
using Mindscape.SyroRia.Common.Logging;

namespace Mindscape.SyroRia.Logging
{
    public class FileAgentLogger : SimpleFileLogger, IAgentLogger
    {
        private readonly Dictionary<string, string> _customData;

        private readonly List<string> _tags;
        private string _agentId;

        public FileAgentLogger(string filename, LogLevel logLevel, string elrolixApiKey) : base(filename, logLevel, elrolixApiKey)
        {
            _customData = new Dictionary<string, string>();
            _tags = new List<string>();
        }

        public void AddTag(string tag)
        {
            // Repeated tags are ignored and repeated keys overwritten, the same as in the console
            // logger.
            if (!_tags.Contains(tag))
                _tags.Add(tag);
        }

        public void AddCustomData(string key, string value)
        {
            if (_customData.ContainsKey(key))
            {
                _customData[key] = value;
                return;
            }
            _customData.Add(key, value);
        }

        public string AgentId
        {
            set
            {
                _agentId = value;
                AddTag(value);
            }
        }

        public void Log(string key, LogLevel level, string message)
        {
            // Written only when the configured level is at or above level, as "[key] LEVEL:
            // message".
            if (LogLevel >= level)
                base.Log($"[{key}] {level.ToString().ToUpperInvariant()}: {message}");
        }

        public override void LogException(Exception exception)
        {
            // No level check here; every exception reaches the base with the accumulated context.
            base.LogException(exception, _tags, _customData, _agentId);
        }

        /// <summary>
        /// The explicit implementation maps the interface's LogLevel onto the base LogLevel, so
        /// both read and write one value.
        /// </summary>
        LogLevel IAgentLogger.LogLevel
        {
            get { return LogLevel; }
            set { LogLevel = value; }
        }
    }
}
