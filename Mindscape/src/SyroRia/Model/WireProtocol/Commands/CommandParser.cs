using Mindscape.SyroRia.Model.WireProtocol.ExtendedCommands;

namespace Mindscape.SyroRia.Model.WireProtocol.Commands
{
    /// <summary>
    /// This class will parse a byte array which originated from a Bootstrapper.dll
    /// 
    /// It contains a list of all known methods, and constructs the associated class given 
    /// the payload of bytes. This will call the appropriate constructor of the class, do any
    /// necessary validation of the byte array, and create the instance for you.
    /// </summary>
    public static class CommandParser
    {
        private const int MinimumPayloadLength = 3;

        /// <summary>
        /// Create an instance of a command, given an array of bytes from a bootstrapper
        /// </summary>
        /// <param name="payload">The binary data to parse</param>
        /// <returns>An instance of ICommand representing that data</returns>
        public static ICommand Parse(byte[] payload)
        {
            // At least three bytes are needed because the message type sits at offset 2, after the
            // two-byte length.
            if (payload == null || payload.Length < MinimumPayloadLength)
            {
                return null;
            }

            var commandType = payload[2];

            CommandBase result = null;

            // Add a case statement for any command you create that descends from CommandBase, and construct it here for this payload
            switch (commandType)
            {
                case (byte)CommandType.CT_BEGIN:
                    result = new BeginCallCommand();
                    break;

                case (byte)CommandType.CT_END:
                    result = new EndCallCommand();
                    break;

                case (byte)CommandType.CT_METHODINFO:
                    result = new MethodInfoCommand();
                    break;

                case (byte)CommandType.CT_METHODINFO_2:
                    result = new MethodInfo2Command();
                    break;

                case (byte)CommandType.CT_THREAD_START:
                    result = new ThreadStartCommand();
                    break;

                case (byte)CommandType.CT_THREAD_END:
                    result = new ThreadEndCommand();
                    break;

                case (byte)CommandType.CT_PROCESS_START:
                    result = new ProcessStartedCommand();
                    break;

                case (byte)CommandType.CT_PROCESS_END:
                    result = new ProcessEndedCommand();
                    break;

                case (byte)CommandType.CT_PROCESS_FREQUENCY:
                    result = new ProcessFrequencyCommand();
                    break;

                case (byte)CommandType.CT_EXCEPTION_THROWN:
                    result = new ExceptionRaisedCommand();
                    break;

                // Caught exceptions produce no command, so Parse returns null for them just as it
                // does for unknown types.
                case (byte)CommandType.CT_EXCEPTION_CAUGHT:
                    break;

                case (byte)CommandType.CT_EXCEPTION_FRAME:
                    result = new UnwindCallCommand();
                    break;

                case (byte)CommandType.CT_PROCESS_TYPE:
                    result = new ProcessTypeCommand();
                    break;

                case (byte)CommandType.CT_DISCARD_TRACE:
                    result = new DiscardTraceCommand();
                    break;

                case (byte)CommandType.CT_PROFILER_SAMPLING:
                    result = new ProfilerSamplingCommand();
                    break;

                case (byte)CommandType.CT_SQL_INFORMATION:
                    result = new SqlInformationCommand();
                    break;

                case (byte)CommandType.CT_HTTP_INCOMING_INFORMATION:
                    result = new HttpIncomingRequestInformationCommand();
                    break;

                case (byte)CommandType.CT_HTTP_OUTGOING_INFORMATION:
                    result = new HttpOutgoingRequestInformationCommand();
                    break;
            }

            // Each command's own Parse may throw InvalidDataException on a short or inconsistent
            // payload; only unknown types come back as null.
            return result != null ? result.Parse(payload) : null;
        }
    }
}
