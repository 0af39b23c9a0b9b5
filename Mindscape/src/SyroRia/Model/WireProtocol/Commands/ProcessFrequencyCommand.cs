namespace Mindscape.SyroRia.Model.WireProtocol.Commands
{
    using System;
    using System.IO;

    /// <summary>
    /// CT_PROCESS_FREQUENCY command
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
    /// in the constructor.Frequency is the number of ticks per second, 1second
    /// = 1000000000 ticks (in nanoseconds).
    /// <!-- END COMMAND DOCS -->
    /// </remarks>
    public class ProcessFrequencyCommand : CommandBase
    {
        /// <summary>
        /// The header plus the 8-byte frequency, read as an unsigned 64-bit value.
        /// </summary>
        private const int MinimumPayloadLength = 27;

        /// <summary>
        /// Gets or sets the process frequency
        /// </summary>
        /// <remarks>
        /// <!-- BEGIN COMMAND DOCS -->
        /// Gets or sets the process frequency
        /// <!-- END COMMAND DOCS -->
        /// </remarks>
        public ulong Frequency { get; set; }

        /// <summary>
        /// Create an instance of this command based on raw data
        /// </summary>
        /// <param name="payload">The raw data to interpret</param>
        /// <returns>The command</returns>
        public override ICommand Parse(byte[] payload)
        {
            // The length is checked before reading, so a short payload fails before the frequency
            // is taken.
            short length = BitConverter.ToInt16(payload, 0);
            ThrowOnLengthMismatch(MinimumPayloadLength, length);

            using (var stream = new MemoryStream(payload))
            {
                ParseHeader(stream);
                // The value is stored unsigned as sent. ITraceDetails.Frequency is a signed long,
                // so any copy of it must convert.
                Frequency = ReadUInt64(stream);
            }

            // The same instance is returned, now holding the frequency.
            return this;
        }

        /// <summary>
        /// Creates a user readable representation of the command
        /// </summary>
        /// <returns>Debug info</returns>
        public override string ToString()
        {
            return string.Format("{0} Process frequency set to {1}", base.ToString(), Frequency);
        }
    }
}
