namespace Mindscape.SyroRia.Model.WireProtocol.Commands
{
    using System;
    using System.IO;

    /// <summary>
    /// CT_METHODINFO command
    /// </summary>
    /// <remarks>
    /// <!-- BEGIN COMMAND DOCS -->
    /// Provides detailed description of a method in JIT_COMPILATION_STARTED.
    /// ProcessId should match the PID of the running process. ThreadId should
    /// be a unique locally unique identifier for the thread currently running.
    /// UniqueProcessKey is a key that uniquely identifies the traced process
    /// over time taking into account that PIDs are time boumnd is a GraphID
    /// that is persisted with meta information about the graph. UniqueTraceKey
    /// is a key used to identify the trace as a whole and is the key that will
    /// be persisted along with the persisted trace.Timestamp is the timestamp
    /// of the event, if 0or not set the current UTC time should be applied.
    /// Type indicates the type of the command and should match the type sent
    /// in the constructor.FunctionId is the globally unique id given to a given
    /// function.ClassName is the Class name the method belongs to in full format
    /// eg. Mindscape.LightSpeed.Query.DynamicQuery MethodName is name of the
    /// method.
    /// <!-- END COMMAND DOCS -->
    /// </remarks>
    public class MethodInfoCommand : CommandBase
    {
        /// <summary>
        /// The header, a 4-byte function id and two string fields. This is also the base that
        /// MethodInfo2Command's 28 builds on.
        /// </summary>
        private const int MinimumPayloadLength = 27;

        /// <summary>
        /// Gets or sets the if of this method
        /// </summary>
        /// <remarks>
        /// <!-- BEGIN COMMAND DOCS -->
        /// Gets or sets the function if
        /// <!-- END COMMAND DOCS -->
        /// </remarks>
        public int FunctionId { get; set; }

        /// <summary>
        /// Gets or sets the name of the class the method belongs to
        /// </summary>
        /// <remarks>
        /// <!-- BEGIN COMMAND DOCS -->
        /// Gets or sets the name of the class the method belongs to. Used to
        /// generate the String displayed to the user.
        /// <!-- END COMMAND DOCS -->
        /// </remarks>
        public string ClassName { get; set; }

        /// <summary>
        /// Gets or sets the name of the method itself.
        /// </summary>
        /// <remarks>
        /// <!-- BEGIN COMMAND DOCS -->
        /// Gets or sets the name of the method itself. Used to generate the
        /// String displayed to the user.
        /// <!-- END COMMAND DOCS -->
        /// </remarks>
        public string MethodName { get; set; }

        /// <summary>
        /// Create an instance of this command based on raw data
        /// </summary>
        /// <param name="payload">The raw data to interpret</param>
        /// <returns>The command</returns>
        public override ICommand Parse(byte[] payload)
        {
            // This check only rejects lengths below the minimum. The string lengths are not
            // compared with the declared total here.
            short length = BitConverter.ToInt16(payload, 0);
            ThrowOnLengthMismatch(MinimumPayloadLength, length);

            using (var stream = new MemoryStream(payload))
            {
                // Parsing sits in a shared protected method so that MethodInfo2Command can read
                // the same prefix and then continue from the same stream position.
                ParseHeaderAndMethodInfo(stream);
            }

            return this;
        }

        /// <summary>
        /// Parse the inbound data into the MethodInfoCommand
        /// </summary>
        /// <param name="stream">the data to read from</param>
        protected void ParseHeaderAndMethodInfo(MemoryStream stream)
        {
            ParseHeader(stream);

            FunctionId = ReadInt32(stream);
            // Both names are read as ASCII strings, one after the other.
            ClassName = ReadAsciiString(stream);
            MethodName = ReadAsciiString(stream);
        }

        /// <summary>
        /// Creates a user readable representation of the command
        /// </summary>
        /// <returns>Debug info</returns>
        public override string ToString()
        {
            return string.Format("{0} Method mapping {1} ==> {2}::{3}", base.ToString(), FunctionId, ClassName, MethodName);
        }
    }
}
