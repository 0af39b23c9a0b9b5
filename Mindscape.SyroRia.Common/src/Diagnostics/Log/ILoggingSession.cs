/*
 * A diagnostic logging session with an identifier, started and ended explicitly, and disposable.
 */
using System;

namespace Mindscape.SyroRia.Common.Diagnostics.Log
{
    public interface ILoggingSession : IDisposable
    {
        string SessionId { get; }

        void Start();
        void End();
    }
}
