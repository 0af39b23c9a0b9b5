using System.IO;

namespace Mindscape.SyroRia.Model.WireProtocol.Commands
{
    /// <summary>
    /// CT_PROCESS_START command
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
    public class ProcessStartedCommand : CommandBase
    {
        /// <summary>
        /// Create an instance of this command based on raw data
        /// </summary>
        /// <param name="payload">The raw data to interpret</param>
        /// <returns>The command</returns>
        public override ICommand Parse(byte[] payload)
        {
            // Only the header is parsed, with no minimum length check. All useful data for this
            // command is in the common header.
            using (var stream = new MemoryStream(payload))
            {
                ParseHeader(stream);
            }

            // The instance is returned with its header fields filled.
            return this;
        }

        /// <summary>
        /// Creates a user readable representation of the command
        /// </summary>
        /// <returns>Debug info</returns>
        public override string ToString()
        {
            // The debug text adds only the label to the header text.
            return string.Format("{0} Process started", base.ToString());
        }
    }
}
