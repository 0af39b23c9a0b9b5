/*
 * Wraps one raw batch payload, reading a command count at byte offset 3, a counter at offset 5 and
 * a process id at offset 9, so the payload must hold at least 13 bytes.
 */
using System;

namespace Mindscape.SyroRia.Model.WireProtocol.Commands
{
    public class BatchedCommand
    {
        const int CommandCount_Ordinal = 3;
        const int Counter_Ordinal = 5;
        const int ProcessId_Ordinal = 9;
        public BatchedCommand(byte[] payload)
        {
            CommandCount = BitConverter.ToInt16(payload, CommandCount_Ordinal);
            Counter = BitConverter.ToUInt32(payload, Counter_Ordinal);
            ProcessId = BitConverter.ToInt32(payload, ProcessId_Ordinal);
            Payload = payload;
            // This is the local receipt time in UTC, not a value read from the payload.
            Timestamp = DateTime.UtcNow;
        }

        internal BatchedCommand()
        {

        }

        public int ProcessId { get; internal set; }

        public uint Counter { get; internal set; }

        public short CommandCount { get; internal set; }

        public byte[] Payload { get; internal set; }

        public DateTime Timestamp { get; internal set; }
    }
}
