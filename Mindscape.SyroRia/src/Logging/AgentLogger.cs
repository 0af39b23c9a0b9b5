/*
 * Extends the file logger with a duplicate-free tag list and a key-value map, and attaches both to
 * every exception it reports. Setting AgentId stores the id as a tag and as the "agentid" entry,
 * so later LogException calls carry it. Log(key, level, message) writes a prefixed line only when
 * the configured LogLevel is at or above the given level.
 */
using System;
using System.Collections.Generic;
using Mindscape.SyroRia.Common.Logging;

namespace Mindscape.SyroRia.Logging
{
    public class AgentLogger : SimpleFileLogger, IAgentLogger, ILogger
    {
        private Dictionary<string, string> _customData;
        private List<string> _tags;

        private string _agentId;

        public AgentLogger(string filename, LogLevel logLevel, string elrolixApiKey)
            : base(filename, logLevel, elrolixApiKey)
        {
            _customData = new Dictionary<string, string>();
            _tags = new List<string>();
        }

        public void AddTag(string tag)
        {
            // Adding a tag that is already present does nothing, so the list never holds
            // duplicates.
            if (!_tags.Contains(tag))
            {
                _tags.Add(tag);
            }
        }

        public void AddCustomData(string key, string value)
        {
            // An existing key is overwritten, so the last value set wins.
            if (_customData.ContainsKey(key))
            {
                _customData[key] = value;
            }
            else
            {
                _customData.Add(key, value);
            }
        }

        public string AgentId
        {
            get
            {
                return _agentId;
            }
            set
            {
                // The previous id is not removed from the tags, so setting AgentId twice leaves
                // both ids tagged while "agentid" holds only the latest.
                _agentId = value;
                AddTag(value);
                AddCustomData("agentid", value);
            }
        }

        public void Log(string key, LogLevel level, string message)
        {
            if(LogLevel >= level)
            {
                // For key "net" and a level member named Error, the line reads "[net] ERROR:
                // message".
                base.Log($"[{key}] {level.ToString().ToUpperInvariant()}: {message}");
            }
        }

        public override void LogException(Exception exception)
        {
            base.LogException(exception, _tags, _customData, AgentId);
        }
    }
}
