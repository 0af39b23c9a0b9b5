using System;
using System.IO;

namespace Mindscape.SyroRia.Model.WireProtocol.Commands
{
    /// <summary>
    /// CT_PROCESS_TYPE command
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
    /// Type indicates the type of the command and should match the type sent in the constructor.TechnologyType
    /// is the type of underlying technologyIn the current .NET implementation
    /// it will most likely be CLR4ProcessType is the type of process being
    /// traced and will most likely be set to a constant value based on the
    /// agenttype, for example IISAsp.NET Agent for example passes WEB_APP_POOLto
    /// indicate a code snippet was found.
    /// <!-- END COMMAND DOCS -->
    /// </remarks>
    public class ProcessTypeCommand : CommandBase
    {
        /// <summary>
        /// The header plus the smallest encoding of two strings, so both strings may be empty.
        /// </summary>
        private const int MinimumPayloadLength = 23;

        /// <summary>
        /// Gets or sets the technology type
        /// </summary>
        /// <remarks>
        /// <!-- BEGIN COMMAND DOCS -->
        /// Gets or sets the technology type
        /// <!-- END COMMAND DOCS -->
        /// </remarks>
        public string TechnologyType { get; set; }

        /// <summary>
        /// Gets or sets  the process type
        /// </summary>
        /// <remarks>
        /// <!-- BEGIN COMMAND DOCS -->
        /// Gets or sets  the process type
        /// <!-- END COMMAND DOCS -->
        /// </remarks>
        public string ProcessType { get; set; }

        /// <summary>
        /// Create an instance of this command based on raw data
        /// </summary>
        /// <param name="payload">The raw data to interpret</param>
        /// <returns>The command</returns>
        public override ICommand Parse(byte[] payload)
        {
            // This checks the declared total against the minimum before the two strings are read.
            short length = BitConverter.ToInt16(payload, 0);
            ThrowOnLengthMismatch(MinimumPayloadLength, length);

            using (var stream = new MemoryStream(payload))
            {
                ParseHeader(stream);
                // Technology comes before process type on the wire. Swapping these reads would
                // exchange the two values.
                TechnologyType = ReadAsciiString(stream);
                ProcessType = ReadAsciiString(stream);
            }

            // The same instance is returned with both strings set.
            return this;
        }

        /// <summary>
        /// Creates a user readable representation of the command
        /// </summary>
        /// <returns>Debug info</returns>
        public override string ToString()
        {
            return string.Format("{0} Process Type '{1}' - '{2}'", base.ToString(), TechnologyType, ProcessType);
        }
    }
}
