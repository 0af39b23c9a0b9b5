/*
 * Base for schema-specific trace readers: subclasses implement one read per section of a
 * serialized trace, all sharing one payload and a ref offset. Each helper advances the offset by
 * exactly the bytes it consumes, so sections must be read in the order they were written. The
 * helpers decode fixed-size values with BitConverter, length-prefixed ASCII strings and raw byte
 * ranges, and ReadBaseCall fills the fields common to every profiled call.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix4Net.Attributes;
using System;
using System.Text;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
    [DoNotProfile]
    public abstract class VersionedTraceDetailsReaderBase: IVersionedTraceDetailsReader
    {
        /// <summary>
        /// Reads the header fields, creates the trace and returns the entry point's id separately
        /// through entryPointId.
        /// </summary>
        public abstract TraceDetails CreateInstanceFromHeader(ref byte[] payload, ref int offset, out int entryPointId);

        public abstract void ReadMethods(TraceDetails result, ref byte[] payload, ref int offset);

        public abstract void ReadQueries(TraceDetails result, ref byte[] payload, ref int offset);

        public abstract void ReadExternals(TraceDetails result, ref byte[] payload, ref int offset);

        public abstract void ReadExceptions(TraceDetails result, ref byte[] payload, ref int offset);

        public abstract void ReadMethodCalls(TraceDetails result, ref byte[] payload, ref int offset);

        public abstract void ReadQueryCalls(TraceDetails result, ref byte[] payload, ref int offset);

        public abstract void ReadExternalCalls(TraceDetails result, ref byte[] payload, ref int offset);

        public abstract void ReadExceptionCalls(TraceDetails result, ref byte[] payload, ref int offset);

        public abstract void ReadThreadCalls(TraceDetails result, ref byte[] payload, ref int offset);

        public abstract void ReadVariables(TraceDetails result, ref byte[] payload, ref int offset);

        public abstract void ReadBlob(TraceDetails result, ref byte[] payload, ref int offset);

        public abstract void ReadHttpDetails(HttpTraceDetails result, ref byte[] payload, ref int offset);

        public abstract void ReadTags(TraceDetails trace, ref byte[] payload, ref int offset);

        /// <summary>
        /// If fewer than two bytes remain, BitConverter throws and offset is left as it was; the
        /// other fixed-size readers behave the same way.
        /// </summary>
        protected short ReadInt16(ref byte[] payload, ref int offset)
        {
            var val = BitConverter.ToInt16(payload, offset);
            offset += 2;
            return val;
        }

        protected int ReadInt32(ref byte[] payload, ref int offset)
        {
            var val = BitConverter.ToInt32(payload, offset);
            offset += 4;
            return val;
        }

        protected long ReadInt64(ref byte[] payload, ref int offset)
        {
            var val = BitConverter.ToInt64(payload, offset);
            offset += 8;
            return val;
        }

        protected ulong ReadUInt64(ref byte[] payload, ref int offset)
        {
            var val = BitConverter.ToUInt64(payload, offset);
            offset += 8;
            return val;
        }

        /// <summary>
        /// The eight bytes are taken as DateTime ticks.
        /// </summary>
        protected DateTime ReadDateTime(ref byte[] payload, ref int offset)
        {
            return new DateTime(ReadInt64(ref payload, ref offset));
        }

        /// <summary>
        /// Consumes one byte; any non-zero value reads as true.
        /// </summary>
        protected bool ReadBoolean(ref byte[] payload, ref int offset)
        {
            var val = BitConverter.ToBoolean(payload, offset);
            offset++;
            return val;
        }

        /// <summary>
        /// Reads a two-byte length, then that many ASCII bytes; -1 gives null and 0 an empty
        /// string, each consuming only the prefix. E.g. on a little-endian machine 03 00 followed
        /// by G, E, T yields "GET" and advances offset by 5. Any other negative length makes
        /// GetString throw.
        /// </summary>
        protected string ReadString(ref byte[] payload, ref int offset)
        {
            var length = ReadInt16(ref payload, ref offset);
            string value;
            switch(length)
            {
                case -1:
                    value = null;
                    break;

                case 0:
                    value = string.Empty;
                    break;

                default:
                    value = Encoding.ASCII.GetString(payload, offset, length);
                    offset += length;
                    break;
            }
            return value;
        }

        /// <summary>
        /// Indexes the array directly, so reading past the end throws IndexOutOfRangeException.
        /// </summary>
        protected byte ReadByte(ref byte[] payload, ref int offset)
        {
            var val = payload[offset];
            offset++;
            return val;
        }

        /// <summary>
        /// Checks the whole range before copying and throws ArgumentOutOfRangeException naming
        /// length even when offset is the bad value; on success offset moves past the copied bytes.
        /// </summary>
        protected byte[] ReadBytes(ref byte[] payload, ref int offset, int length)
        {
            if (length < 0 || offset < 0 || offset > payload.Length || length > payload.Length - offset)
                throw new ArgumentOutOfRangeException(nameof(length));

            var value = new byte[length];
            Array.Copy(payload, offset, value, 0, length);
            offset += length;
            return value;
        }

        /// <summary>
        /// Reads the 24-byte common prefix of a call record as Id, ParentId, Timestamp, Duration;
        /// setting ParentId raises ParentUpdated on the call.
        /// </summary>
        protected void ReadBaseCall(ProfiledCall call, ref byte[] payload, ref int offset)
        {
            call.Id = ReadInt32(ref payload, ref offset);
            call.ParentId = ReadInt32(ref payload, ref offset);
            call.Timestamp = ReadInt64(ref payload, ref offset);
            call.Duration = ReadInt64(ref payload, ref offset);
        }
    }
}
