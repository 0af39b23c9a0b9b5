/*
 * Receiver contract implemented by the TCP and UDP receivers: Execute runs the receive loop, and
 * two counters report packets and bytes taken in.
 */
using System;

namespace Mindscape.SyroRia.Receivers
{
    public interface ITraceReceiver : IDisposable
    {
        void Execute();

        long PacketsReceived { get; }
        long BytesReceived { get; }
    }
}
