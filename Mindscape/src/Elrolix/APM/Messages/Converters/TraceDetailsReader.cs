/*
 * Decodes a length- and checksum-framed trace payload back into a TraceDetails object. Read checks
 * the 8-byte frame, then walks the section list that TraceDetailsSchemaManager gives for the
 * schema. Each section goes to the versioned reader for that schema, and one shared offset is
 * threaded through every call, so each section begins where the previous one stopped. The Header
 * section creates the trace that all later sections fill in. The entry point id it yields is
 * applied only after every section has been read.
 */
namespace Mindscape.Elrolix.APM.Messages.Converters
{
    using System;
    using Mindscape.Elrolix.APM.Messages.Binary;
    using Utilities;

    /// <summary>
    /// Facility to read a <see cref="TraceDetails"/> from its binary representation.
    /// </summary>
    public static class TraceDetailsReader
    {
        /// <summary>
        /// Attemps to load a TraceDetails object from the provided data.
        /// </summary>
        /// <returns>
        /// A <see cref="TraceDetails"/> object representing the payload, <c>null</c> if the payload is too short.
        /// </returns>
        public static TraceDetails Read(byte[] payload, short schema)
        {
            // A null payload returns null before the length is asked for, and a short payload also
            // yields null rather than an exception. For schema 7 the minimum is 8 frame bytes,
            // plus 2 per non-header section (13 × 2 = 26), plus the 59-byte header: 93 in all. A
            // schema number outside 1 to 7 makes this check throw NotSupportedException.
            if (payload == null || payload.Length < TraceDetailsSchemaManager.GetMinimumLength(schema))
            {
                return null;
            }

            // The first four bytes hold the body length excluding the 8-byte frame, so a 100-byte
            // payload must indicate 92.
            var indicatedLength = BitConverter.ToInt32(payload, 0);
            var actualLength = payload.Length - TraceDetailsSchemaManager.PayloadHeaderLength;
            if (indicatedLength != actualLength)
            {
                throw new ArgumentException(string.Format("Payload length does not match size of payload, {0} indicated, {1} actual", indicatedLength, actualLength));
            }

            // Bytes 4 to 7 carry the Crc32CAlgorithm checksum of the body alone, so any change to
            // the body bytes after writing is rejected here.
            var crc = BitConverter.ToUInt32(payload, 4);
            var computedCrc = Crc32CAlgorithm.Compute(payload, TraceDetailsSchemaManager.PayloadHeaderLength, indicatedLength);
            if (crc != computedCrc)
            {
                throw new ArgumentException(string.Format("CRC does not match, {0} indicated, {1} actual", crc, computedCrc));
            }

            var offset = TraceDetailsSchemaManager.PayloadHeaderLength;
            var entryPointId = 0;
            var reader = TraceDetailsSchemaManager.GetReader(schema);
            TraceDetails trace = null;
            // Sections are read in schema order, and both schemas start with Header, so trace
            // exists before any other section is read. A section value with no case below is
            // skipped without moving the offset.
            foreach (var section in TraceDetailsSchemaManager.GetSchema(schema))
            {
                switch (section)
                {
                    case TraceDetailsSections.Header:
                        trace = reader.CreateInstanceFromHeader(ref payload, ref offset, out entryPointId);
                        break;
                    case TraceDetailsSections.MethodInfo:
                        reader.ReadMethods(trace, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.QueryInfo:
                        reader.ReadQueries(trace, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.ExternalInfo:
                        reader.ReadExternals(trace, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.ExceptionsInfo:
                        reader.ReadExceptions(trace, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.MethodCalls:
                        reader.ReadMethodCalls(trace, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.QueryCalls:
                        reader.ReadQueryCalls(trace, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.ExternalCalls:
                        reader.ReadExternalCalls(trace, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.ExceptionCalls:
                        reader.ReadExceptionCalls(trace, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.ThreadCalls:
                        reader.ReadThreadCalls(trace, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.Variables:
                        reader.ReadVariables(trace, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.HttpDetails:
                        // For a trace that is not HTTP this cast gives null, and ReadHttpDetails
                        // then consumes the section bytes without assigning them, keeping the Blob
                        // section aligned.
                        reader.ReadHttpDetails(trace as HttpTraceDetails, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.Blob:
                        reader.ReadBlob(trace, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.Tags:
                        reader.ReadTags(trace, ref payload, ref offset);
                        break;
                }
            }

            trace.SetEntryPoint(entryPointId);
            return trace;
        }
    }
}
