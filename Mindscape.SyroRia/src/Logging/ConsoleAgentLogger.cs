/*
 * Writes agent log messages to standard output, filtered by a settable LogLevel. Each line is
 * prefixed with a local timestamp and the type and method name read from the call stack. Tags and
 * custom key/value data build up in the instance and are passed with every exception to the base
 * class's exception logging. Setting AgentId also adds the id as a tag. A message is written when
 * the configured level is at or above the message's level in enum order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Mindscape.SyroRia.Common.Logging;

namespace Mindscape.SyroRia.Logging
{
    public class ConsoleAgentLogger : ElrolixClientLoggerBase, IAgentLogger
    {
        private readonly Dictionary<string, string> _customData;
        private readonly List<string> _tags;
        private string _agentId;

        /// <summary>
        /// Defaults to Debug; the API key is only handed to the base constructor.
        /// </summary>
        public ConsoleAgentLogger(LogLevel logLevel = LogLevel.Debug, string elrolixApiKey = null) : base(elrolixApiKey)
        {
            LogLevel = logLevel;
            _customData = new Dictionary<string, string>();
            _tags = new List<string>();
        }

        public LogLevel LogLevel { get; set; }

        public string AgentId
        {
            set
            {
                _agentId = value;
                // The agent id doubles as a tag, so it travels with exceptions sent through the
                // base; AddTag ignores a repeat.
                AddTag(value);
            }
        }

        public void Log(string message)
        {
            // Log prints at every level except Nothing.
            if (LogLevel > LogLevel.Nothing)
                WriteInternal(2, message);
        }

        public void LogDebug(string message)
        {
            if (LogLevel >= LogLevel.Debug)
                WriteInternal(2, message);
        }

        public override void LogException(Exception exception)
        {
            if (LogLevel >= LogLevel.Error)
                WriteInternal(2, exception.ToString());
            // Forwarded to the base with tags, custom data and agent id whatever the LogLevel;
            // only the console line depends on the level.
            base.LogException(exception, _tags, _customData, _agentId);
        }

        public void Log(string key, LogLevel level, string message)
        {
            // Written as "[key] LEVEL: message", e.g. "[Sampler] WARNING: text" for a level named
            // Warning.
            if (LogLevel >= level)
                WriteInternal(2, $"[{key}] {level.ToString().ToUpperInvariant()}: {message}");
        }

        public void AddTag(string tag)
        {
            // Duplicate tags are dropped, and the order of first addition is kept.
            if (!_tags.Contains(tag))
                _tags.Add(tag);
        }

        public void AddCustomData(string key, string value)
        {
            // An existing key is overwritten instead of throwing, as Dictionary.Add would on a
            // duplicate.
            if (_customData.ContainsKey(key))
            {
                _customData[key] = value;
                return;
            }
            _customData.Add(key, value);
        }

        private void WriteInternal(int callerFrame, string message)
        {
            try
            {
                var stackTrace = new StackTrace();
                // Frame 0 is WriteInternal and frame 1 the public logging method, so frame 2 is
                // the code that called the logger; on a shorter stack the last frame is used.
                var callerMethod = stackTrace.GetFrame(stackTrace.FrameCount > callerFrame ? callerFrame : stackTrace.FrameCount - 1).GetMethod();
                // Format is "[dd/MM/yyyy HH:mm:ss.fff] Type:Method : message"; a null
                // ReflectedType gives an empty type name.
                Console.Out.WriteLine(string.Format(CultureInfo.CurrentCulture, "[{0}] {1}:{2} : {3}", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff", CultureInfo.CurrentCulture), callerMethod.ReflectedType == null ? string.Empty : callerMethod.ReflectedType.Name, callerMethod.Name, message));
            }
            catch (Exception e)
            {
                // A failure while reading the stack or writing goes to the base exception logger
                // without tags and is not rethrown to the caller.
                base.LogException(e);
            }
        }
    }
}
