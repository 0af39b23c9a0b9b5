/*
 * A minimal logging contract; AgentConnector skips logging when its logger is null.
 */
using System;

namespace Mindscape.SyroRia.Common.Logging
{
    public interface ILogger
    {
        void Log(string message);
        void LogDebug(string message);
        void LogException(Exception exception);
    }
}
