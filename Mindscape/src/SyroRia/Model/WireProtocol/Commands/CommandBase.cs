/*
 * Base for every parsed profiler command. It reads the common 19-byte header (length, command
 * type, process id, thread id, timestamp), which subclasses parse first from a stream at position
 * 0 before their own fields. It also supplies keys for grouping commands by process and thread.
 * Subclasses call ThrowOnLengthMismatch for their minimum sizes and DebugPrintVariable to render
 * VariableInfo values in ToString.
 */
using System;
using System.Text;
using System.IO;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Utilities;

namespace Mindscape.SyroRia.Model.WireProtocol.Commands
{
    public abstract class CommandBase : WireProtocolSerializableEntity, ICommand
    {
        /// <summary>
        /// 2 length + 1 type + 4 process id + 4 thread id + 8 timestamp bytes.
        /// </summary>
        public const int HeaderLength = 19;
        private const string KeyPadding = "::";
        // Cache these as they are fairly expensive to build if they are called many times
        private long _uniqueTraceKey;
        /// <summary>
        /// Set on the first read of UniqueTraceKey; after that the cached value is returned even if
        /// ProcessId or ThreadId change, so the key should be read only after the header is parsed.
        /// </summary>
        private bool _uniqueTraceKeyGenerated;

        /// <summary>
        /// All commands need to be able to parse themselves, this method is implemented by every command derived from this
        /// </summary>
        /// <param name="payload">The byte array containing the raw data for the command message</param>
        public abstract ICommand Parse(byte[] payload);

        #region Properties

        public CommandType Type { get; set; }

        public long Timestamp { get; set; }

        public int ProcessId { get; set; }

        public int ThreadId { get; set; }

        #endregion

        internal void ParseHeader(MemoryStream stream)
        {
            short length = ReadShort(stream);
            // The declared length may not be smaller than the bytes in the stream, and it may not
            // be below the header size; either case throws InvalidDataException.
            ThrowOnLengthMismatch(stream.Length, length);
            ThrowOnLengthMismatch(HeaderLength, length);

            Type = (CommandType)ReadByte(stream);
            ProcessId = ReadInt32(stream);
            ThreadId = ReadInt32(stream);
            Timestamp = ReadInt64(stream);
        }



        public long UniqueTraceKey
        {
            get
            {
                if (!_uniqueTraceKeyGenerated)
                {
                    // The process id goes into the high 32 bits and the thread id into the low 32.
                    // The cast to UInt32 stops a negative thread id from sign-extending over the
                    // process bits. For process 1 and thread 2 the key is 4294967298.
                    _uniqueTraceKey = ((Int64)ProcessId << 32) | (UInt32)ThreadId;
                    _uniqueTraceKeyGenerated = true;
                }
                return _uniqueTraceKey;
            }
        }

        /// <summary>
        /// Used for simple dictionary hash indexing.
        /// </summary>
        public string UniqueTraceKeyAsText { get { return ProcessId + KeyPadding + ThreadId; } }


        /// <summary>
        /// Ignores the threadID and returns the process ID as a Int64
        /// </summary>
        public long UniqueProcessKey
        {
            get
            {
                // Widened to Int64 with no thread component, so all threads of one process share
                // this key.
                return ProcessId;
            }
        }

        /// <summary>
        /// Get a string to use for debug printing contents of the command
        /// </summary>
        /// <returns>The string to print - might be large</returns>
        public override string ToString()
        {
            return string.Format("[{0}][{1}:{2}]", Timestamp, ProcessId, ThreadId);
        }

        protected void ThrowOnLengthMismatch(long expected, long actual)
        {
            // Equal values pass; only an actual value below the minimum throws.
            if (actual < expected)
            {
                throw new InvalidDataException(string.Format("Mismatch on length: {0}, {1} minimum required", actual, expected));
            }
        }

        protected string DebugPrintVariable(VariableInfo variable)
        {
            var builder = new StringBuilder();
            // Output starts as the type and name followed by " = ", and the value part depends on
            // the type.
            builder.AppendFormat("{0} {1} = ", variable.Type, variable.Name);

            switch (variable.Type)
            {
                case VariableType.VT_VOID:
                case VariableType.VT_NULLOBJECT:
                case VariableType.VT_NULLSTRING:
                    builder.Append("<null>");
                    break;

                case VariableType.VT_EMPTYSTRING:
                    builder.Append("<empty>");
                    break;

                case VariableType.VT_ARRAY:
                    // Arrays show the element type and count, then render only byte and
                    // nested-array elements, the two element types VariableInfo decodes; other
                    // element types leave empty brackets.
                    builder.AppendFormat(" {0}[{1}] = [", variable.TypeArgument, variable.Values.Count);

                    for (int i = 0; i < variable.Values.Count; i++)
                    {
                        switch (variable.TypeArgument)
                        {
                            case VariableType.VT_BYTE:
                                DecodeByte(builder, (byte)variable.Values[i], i >= variable.Values.Count - 1);
                                break;
                            case VariableType.VT_ARRAY:
                                builder.Append(DebugPrintVariable((VariableInfo)variable.Values[i]));

                                if (i < variable.Values.Count - 1)
                                {
                                    builder.Append(", ");
                                }

                                break;
                        }
                    }

                    builder.Append("]");

                    break;

                case VariableType.VT_BYTE:
                    for (int i = 0; i < variable.Values.Count; i++)
                    {

                        DecodeByte(builder, (byte)variable.Values[i], i >= variable.Values.Count - 1);
                    }
                    break;

                default:
                    // Scalars print with ToString, while object and struct members, which are
                    // VariableInfo instances, recurse; entries are comma-separated.
                    for (int i = 0; i < variable.Values.Count; i++)
                    {
                        if (variable.Values[i] is VariableInfo)
                        {
                            builder.Append(DebugPrintVariable((VariableInfo)variable.Values[i]));
                        }
                        else
                        {
                            builder.Append(variable.Values[i].ToString());
                        }

                        if (i < variable.Values.Count - 1)
                        {
                            builder.Append(", ");
                        }
                    }
                    break;
            }



            return builder.ToString();
        }

        private void DecodeByte(StringBuilder builder, byte value, bool isLastByte)
        {
            // A byte is a number, a letter, or some symbol.
            if (ByteUtils.IsAsciiText(value))
            {
                // Printable bytes are appended as characters with no separator, so runs of text
                // stay joined; a separator follows only hex-encoded bytes that are not the last.
                builder.Append((char)value);
            }
            else
            {
                // Encode non-printable characters as hex e.g. 'c6'
                builder.Append(ByteUtils.GetHexValue(value));

                if (!isLastByte)
                {
                    builder.Append(", ");
                }

            }
        }
    }
}
