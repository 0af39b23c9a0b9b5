using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix4Net.Attributes;
using System;
using System.Collections.Generic;
using System.Text;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
    /// <summary>
    /// Shared helpers for schema-specific writers that fill caller-sized buffers.
    /// </summary>
    [DoNotProfile]
    public abstract class VersionedTraceDetailsWriterBase: IVersionedTraceDetailsWriter
    {
        /// <summary>
        /// Two zero bytes read back as a section count of zero.
        /// </summary>
        private byte[] _emptyHeader = new byte[2];
        public byte[] EmptyHeader
        {
            get { return _emptyHeader; }
        }

        public abstract byte[] WriteHeader(ITraceDetails details);

        public abstract byte[] WriteMethods(ITraceDetails details);

        public abstract byte[] WriteQueries(ITraceDetails details);

        public abstract byte[] WriteExternals(ITraceDetails details);

        public abstract byte[] WriteExceptions(ITraceDetails details);

        public abstract byte[] WriteMethodCalls(ITraceDetails details);

        public abstract byte[] WriteExceptionCalls(ITraceDetails details);

        public abstract byte[] WriteQueryCalls(ITraceDetails details);

        public abstract byte[] WriteThreadCalls(ITraceDetails details);

        public abstract byte[] WriteExternalCalls(ITraceDetails details);

        public abstract byte[] WriteVariables(ITraceDetails details);

        public abstract byte[] WriteHttpDetails(HttpTraceDetails details);

        public abstract byte[] WriteBlob(ITraceDetails details);

        public abstract byte[] WriteTags(ITraceDetails details);

        /// <summary>
        /// The number of text bytes WriteString writes for the value.
        /// </summary>
        protected static int WrittenLength(string value)
        {
            return string.IsNullOrEmpty(value) ? 0 : Math.Min(short.MaxValue, value.Length);
        }

        /// <summary>
        /// The caller must size the buffer for 2 prefix bytes plus WrittenLength, e.g. "GET"
        /// takes 5 bytes.
        /// </summary>
        protected void WriteString(string value, ref byte[] payload, ref int offset)
        {
            if (string.IsNullOrEmpty(value))
            {
                // -1 keeps null distinct from empty so the reader can restore either exactly.
                BitConverter.GetBytes(value == null ? (short)-1 : (short)0).CopyTo(payload, offset);
                offset += 2;
            }
            else
            {
                // The length prefix is a short, so longer strings are cut to short.MaxValue chars
                // and this header is the length of the string as written.
                value = value.Substring(0, WrittenLength(value));
                BitConverter.GetBytes((short)value.Length).CopyTo(payload, offset);
                offset += 2;

                // ASCII gives one byte per char, so advancing by value.Length matches the bytes
                // written; non-ASCII chars become '?'.
                Encoding.ASCII.GetBytes(value).CopyTo(payload, offset);
                offset += value.Length;
            }
        }
    }
}
