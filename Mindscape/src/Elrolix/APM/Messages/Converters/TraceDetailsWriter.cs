/*
 * Encodes a trace into the framed byte layout that TraceDetailsReader.Read expects. Write asks the
 * schema's versioned writer for one byte array per section, in the order GetSchema lists them; the
 * order of the cases below does not matter. WriteInternal then joins the arrays behind an 8-byte
 * frame holding the body length and a Crc32CAlgorithm checksum of the body.
 */
using System.Collections.Generic;
using System.Linq;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
    using System;
    using Mindscape.Elrolix.APM.Messages.Binary;
    using Utilities;

    /// <summary>
    /// Facility to write a <see cref="TraceDetails"/> to its binary representation.
    /// </summary>
    public static class TraceDetailsWriter
    {
        /// <summary>
        /// Writes the TraceDetails to a binary format.
        /// </summary>
        /// <returns>
        /// A payload including header that represents the provided trace details.
        /// </returns>
        public static byte[] Write(ITraceDetails details, short schema)
        {
            var payloads = new List<byte[]>();
            var writer = TraceDetailsSchemaManager.GetWriter(schema);
            foreach (var section in TraceDetailsSchemaManager.GetSchema(schema))
            {
                switch (section)
                {
                    case TraceDetailsSections.Header:
                        payloads.Add(writer.WriteHeader(details));
                        break;
                    case TraceDetailsSections.MethodInfo:
                        payloads.Add(writer.WriteMethods(details));
                        break;
                    case TraceDetailsSections.QueryInfo:
                        payloads.Add(writer.WriteQueries(details));
                        break;
                    case TraceDetailsSections.ExternalInfo:
                        payloads.Add(writer.WriteExternals(details));
                        break;
                    case TraceDetailsSections.ExceptionsInfo:
                        payloads.Add(writer.WriteExceptions(details));
                        break;
                    case TraceDetailsSections.MethodCalls:
                        payloads.Add(writer.WriteMethodCalls(details));
                        break;
                    case TraceDetailsSections.ExceptionCalls:
                        payloads.Add(writer.WriteExceptionCalls(details));
                        break;
                    case TraceDetailsSections.QueryCalls:
                        payloads.Add(writer.WriteQueryCalls(details));
                        break;
                    case TraceDetailsSections.ThreadCalls:
                        payloads.Add(writer.WriteThreadCalls(details));
                        break;
                    case TraceDetailsSections.ExternalCalls:
                        payloads.Add(writer.WriteExternalCalls(details));
                        break;
                    case TraceDetailsSections.Variables:
                        payloads.Add(writer.WriteVariables(details));
                        break;
                    case TraceDetailsSections.HttpDetails:
                        // A trace that is not HTTP still gets the writer's EmptyHeader in this
                        // position, so the HttpDetails slot is never missing from the sequence.
                        var httpDetails = details as HttpTraceDetails;
                        if (httpDetails != null)
                        {
                            payloads.Add(writer.WriteHttpDetails(httpDetails));
                        }
                        else
                        {
                            payloads.Add(writer.EmptyHeader);
                        }

                        break;
                    case TraceDetailsSections.Blob:
                        payloads.Add(writer.WriteBlob(details));
                        break;
                    case TraceDetailsSections.Tags:
                        payloads.Add(writer.WriteTags(details));
                        break;
                }
            }

            return WriteInternal(payloads);
        }

        private static byte[] WriteInternal(List<byte[]> sections)
        {
            // Body length is the sum of section lengths. Sections of 40, 10 and 6 bytes give 56, a
            // 64-byte result and a length field of 56, which Read compares with payload length
            // minus 8.
            var length = sections.Sum(s => s.Length);

            var result = new byte[length + TraceDetailsSchemaManager.PayloadHeaderLength];
            // BitConverter writes in the machine's byte order, the same order the reader's
            // BitConverter calls assume.
            BitConverter.GetBytes(length).CopyTo(result, 0);

            // Sections are copied back to back from byte 8 with no separators, so each section's
            // own encoding must tell the reader where it ends.
            var position = TraceDetailsSchemaManager.PayloadHeaderLength;
            foreach(var section in sections)
            {
                section.CopyTo(result, position);
                position += section.Length;
            }

            // The checksum covers only the body and is written last, after every section is in
            // place, into bytes 4 to 7.
            BitConverter.GetBytes(Crc32CAlgorithm.Compute(result, TraceDetailsSchemaManager.PayloadHeaderLength, length)).CopyTo(result, 4);
            return result;
        }
    }
}
