using System.IO;

namespace Mindscape.SyroRia.Model.WireProtocol.Commands
{
    /// <summary>
    /// CT_PROFILER_SAMPLING command
    /// </summary>
    /// <remarks>
    /// <!-- BEGIN COMMAND DOCS -->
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
    public class ProfilerSamplingCommand : CommandBase
    {
        /// <summary>
        /// Create an instance of this command based on raw data
        /// </summary>
        /// <param name="payload">The raw data to interpret</param>
        /// <returns>The command</returns>
        public override ICommand Parse(byte[] payload)
        {
            // The header alone is read, with no length check. The command carries no further
            // fields.
            using (var stream = new MemoryStream(payload))
            {
                ParseHeader(stream);
            }

            // The instance is returned after its header is set.
            return this;
        }

        /// <summary>
        /// Creates a user readable representation of the command
        /// </summary>
        /// <returns>Debug info</returns>
        public override string ToString()
        {
            // The debug text shows the header and a fixed label.
            return string.Format("{0} Profiler Sampling", base.ToString());
        }
    }
}
