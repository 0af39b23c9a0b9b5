/*
 * Runs a receiver through Execute; because it is IDisposable, its owner disposes it.
 */
using System;

namespace Mindscape.SyroRia.Common.Diagnostics.Log.Agent
{
    public interface ILoggingTraceReceiver : IDisposable
    {
        void Execute();
    }
}
