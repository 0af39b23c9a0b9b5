using System;
using System.IO;

namespace Mindscape.SyroRia.Model.WireProtocol.Commands
{
    /// <summary>
    /// CT_UNWIND command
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
    /// in the constructor.FunctionId is the id of the method the exception will
    /// be caught in. As implementations of .NET does not provide info about
    /// catching exceptions the method CatchCall is typically not called, and the
    /// natural way of exiting a method via exception is via UnwindCall.
    /// <!-- END COMMAND DOCS -->
    /// </remarks>
    public class UnwindCallCommand : CommandBase
    {
        /// <summary>
        /// The header plus the 4-byte function id; 23 is also EndCallCommand's 26 less the tail
        /// flag and value length.
        /// </summary>
        private const int MinimumPayloadLength = 23;

        /// <summary>
        /// Gets or sets the id of the method being exited.
        /// </summary>
        public int FunctionId { get; set; }

        /// <summary>
        /// Create an instance of this command based on raw data
        /// </summary>
        /// <param name="payload">The raw data to interpret</param>
        /// <returns>The command</returns>
        public override ICommand Parse(byte[] payload)
        {
            // The declared length is read from the first two bytes and checked before the header.
            short length = BitConverter.ToInt16(payload, 0);
            ThrowOnLengthMismatch(MinimumPayloadLength, length);

            using (var stream = new MemoryStream(payload))
            {
                ParseHeader(stream);
                // This is the only field after the header. It names the method being left by the
                // unwind.
                FunctionId = ReadInt32(stream);
            }

            // The same instance is returned with the function id set.
            return this;
        }

        /// <summary>
        /// Creates a user readable representation of the command
        /// </summary>
        /// <returns>Debug info</returns>
        public override string ToString()
        {
            return string.Format("{0}[UNWIND] {1}", base.ToString(), FunctionId);
        }
    }
}
