using System;
using System.IO;

namespace Mindscape.SyroRia.Model.WireProtocol.Commands
{
    /// <summary>
    /// CT_EXCEPTION_THROWN
    /// </summary>
    /// <remarks>
    /// <!-- BEGIN COMMAND DOCS -->
    /// ProcessId should match the PID of the running process. ThreadId should
    /// be a unique locally unique identifier for the thread currently running.
    /// UniqueProcessKey is a key that uniquely identifies the traced process
    /// over time taking into account that PIDs are time boumnd is a GraphID
    /// that is persisted with meta information about the graph. UniqueTraceKey
    /// is a key used to identify the trace as a whole and is the key that will
    /// be persisted along with the persisted trace.Timestamp is the timestamp
    /// of the event, if 0or not set the current UTC time should be applied.
    /// Type indicates the type of the command and should match the type sent
    /// in the constructor.
    /// <!-- END COMMAND DOCS -->
    /// </remarks>
    public class ExceptionRaisedCommand : CommandBase
    {
        /// <summary>
        /// The header plus an 8-byte object id. This matches ProcessFrequencyCommand, which also
        /// adds one 8-byte field.
        /// </summary>
        private const int MinimumPayloadLength = 27;

        /// <summary>
        /// Gets or sets the raw exception object id
        /// </summary>
        /// <remarks>
        /// <!-- BEGIN COMMAND DOCS -->
        /// Gets the raw exception object id
        /// <!-- END COMMAND DOCS -->
        /// </remarks>
        public ulong ObjectId { get; set; }

        /// <summary>
        /// Create an instance of this command based on raw data
        /// </summary>
        /// <param name="payload">The raw data to interpret</param>
        /// <returns>The command</returns>
        public override ICommand Parse(byte[] payload)
        {
            // The declared length sits in the first two bytes and is checked before the header is
            // parsed.
            short length = BitConverter.ToInt16(payload, 0);
            ThrowOnLengthMismatch(MinimumPayloadLength, length);

            using (var stream = new MemoryStream(payload))
            {
                ParseHeader(stream);
                // The id is the raw 64-bit value taken straight after the header. It is kept as it
                // arrived and not converted.
                ObjectId = ReadUInt64(stream);
            }

            // The same instance is returned, filled from this payload.
            return this;
        }

        /// <summary>
        /// Creates a user readable representation of the command
        /// </summary>
        /// <returns>Debug info</returns>
        public override string ToString()
        {
            return string.Format("{0}[EXCEPTION_RAISED] {1}", base.ToString(), ObjectId);
        }
    }
}
