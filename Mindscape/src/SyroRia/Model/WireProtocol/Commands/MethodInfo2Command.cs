using Mindscape.Elrolix.APM.Messages.Binary;
using System;
using System.IO;

namespace Mindscape.SyroRia.Model.WireProtocol.Commands
{
    /// <summary>
    /// CT_METHODINFO_2 command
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
    /// Type indicates the type of the command and should match the type sent.
    /// FunctionId is the globally unique id given to a given function.
    /// ClassName is the Class name the method belongs to in full format eg.
    /// Mindscape.LightSpeed.Query.DynamicQuery MethodName is name of the method.
    /// Source indicates the class of code traced as
    /// Mindscape.Elrolix.APM.Messages.Binary.MethodCallSource.UserCode,
    /// Mindscape.Elrolix.APM.Messages.Binary.MethodCallSource.System,
    /// Mindscape.Elrolix.APM.Messages.Binary.MethodCallSource.KnownLibrary or
    /// Mindscape.Elrolix.APM.Messages.Binary.MethodCallSource.JITCompilation.
    /// <!-- END COMMAND DOCS -->
    /// </remarks>
    public class MethodInfo2Command : MethodInfoCommand
    {
        /// <summary>
        /// One byte more than the 27 required by MethodInfoCommand, for the trailing source byte.
        /// </summary>
        private const int MINIMUM_PAYLOAD_LENGTH = 28;

        /// <summary>
        /// Filled from a single byte, so only values 0 to 255 can arrive. A byte with no matching
        /// MethodCallSource name is still stored as that number.
        /// </summary>
        public MethodCallSource Source { get; set; }

        /// <summary>
        /// Create an instance of this command based on raw data
        /// </summary>
        /// <param name="payload">The raw data to interpret</param>
        /// <returns>The command</returns>
        public override ICommand Parse(byte[] payload)
        {
            // The length is checked against this subclass's larger minimum and not the base 27.
            short length = BitConverter.ToInt16(payload, 0);
            ThrowOnLengthMismatch(MINIMUM_PAYLOAD_LENGTH, length);

            using (var stream = new MemoryStream(payload))
            {
                // The shared layout is read first: header, function id, class name and method
                // name. The source byte follows the two strings, so this order must not change.
                ParseHeaderAndMethodInfo(stream);
                // The cast does not check that the byte is a defined member.
                Source = (MethodCallSource)ReadByte(stream);
            }

            return this;
        }

        /// <summary>
        /// Creates a user readable representation of the command
        /// </summary>
        /// <returns>Debug info</returns>
        public override string ToString()
        {
            return string.Format("{0} Method mapping {1} ==> {2}::{3}, Source = {4}", base.ToString(), FunctionId, ClassName, MethodName, Source);
        }
    }
}
