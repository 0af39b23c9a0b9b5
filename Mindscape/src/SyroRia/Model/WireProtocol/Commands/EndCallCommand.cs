using System;
using System.IO;

namespace Mindscape.SyroRia.Model.WireProtocol.Commands
{
    /// <summary>
    /// END command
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
    public class EndCallCommand : CommandBase
    {
        /// <summary>
        /// The 23 bytes UnwindCallCommand requires plus 3 more, one for the tail flag and two for
        /// the return value length.
        /// </summary>
        private const int MinimumPayloadLength = 26;

        /// <summary>
        /// Gets or sets the return value
        /// </summary>
        /// <remarks>
        /// <!-- BEGIN COMMAND DOCS -->
        /// Optionally return the value. If no value is present no bytes should
        /// be present after the signature. If a value is present, but has an
        /// unknown type it should be encoded with type VT_UNKNOWN, otherwise
        /// encode the return value as it were any other variable in VARIABLE.
        /// <!-- END COMMAND DOCS -->
        /// </remarks>
        public VariableInfo ReturnValue { get; set; }

        /// <summary>
        /// Gets or sets the id of the method being exited.
        /// </summary>
        public int FunctionId { get; set; }

        /// <summary>
        /// Gets or sets if this was a tail call
        /// </summary>
        public bool IsTail { get; set; }

        /// <summary>
        /// Create an instance of this command based on raw data
        /// </summary>
        /// <param name="payload">The raw data to interpret</param>
        /// <returns>The command</returns>
        public override ICommand Parse(byte[] payload)
        {
            // The first two bytes carry the sender's total length, read in machine byte order. It
            // is checked before any stream reading starts.
            short length = BitConverter.ToInt16(payload, 0);
            ThrowOnLengthMismatch(MinimumPayloadLength, length);

            using (var stream = new MemoryStream(payload))
            {
                // The header comes first, so the function id, tail flag and value length are read
                // at fixed places after it.
                ParseHeader(stream);
                FunctionId = ReadInt32(stream);
                IsTail = ReadBoolean(stream);

                // This gives the number of bytes the return value takes; zero means no value
                // follows.
                short returnValueLength = ReadShort(stream);
                // The declared total must cover the value bytes that follow the current position.
                // Example: position 26 with a 10-byte value requires a length of 36.
                ThrowOnLengthMismatch(stream.Position + returnValueLength, length);

                // A void or absent return leaves ReturnValue at whatever it held before this call.
                if (returnValueLength > 0)
                {
                    ReturnValue = VariableInfo.Parse(stream);
                }
            }

            // Parse fills this instance and returns it, so one object holds only the last payload
            // it read.
            return this;
        }

        /// <summary>
        /// Creates a user readable representation of the command
        /// </summary>
        /// <returns>Debug info</returns>
        public override string ToString()
        {
            return string.Format(
                "{0}[END] {1}, IsTail:{2}{3}",
                    base.ToString(),
                    FunctionId,
                    IsTail,
                    ReturnValue != null ? " (returned: " + DebugPrintVariable(ReturnValue) + ")" : string.Empty);
        }
    }
}
