/*
 * Parses a trace header from payload at offset and moves offset past it. The first byte picks the
 * result type. Fixed-position numeric fields follow, then a two-byte key length at offset + 37 and
 * the ASCII key bytes from offset + 39. The entry point id goes back through the out parameter
 * instead of onto the result, and offset ends at the first byte after the key.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using System;
using System.Linq;
using System.Text;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
    /// <summary>
    /// Version 3 of the TraceDetails reader
    /// </summary>
    public class TraceDetailsReaderVersionThree : TraceDetailsReaderVersionTwo
    {
        /// <summary>
        /// Creates the instance from header.
        /// </summary>
        /// <param name="payload">The payload.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="entryPointId">The entry point id.</param>
        /// <returns></returns>
        public override TraceDetails CreateInstanceFromHeader(ref byte[] payload, ref int offset, out int entryPointId)
        {
            TraceDetails result = null;
            int processId = BitConverter.ToInt32(payload, offset + 1);
            int threadId = BitConverter.ToInt32(payload, offset + 5);
            int sequenceNo = BitConverter.ToInt32(payload, offset + 9);
            short apiKeyLength = BitConverter.ToInt16(payload, offset + 37);
            // A length of zero or below, such as -1, gives a null key and no key bytes are read.
            string apiKey = apiKeyLength > 0 ? Encoding.ASCII.GetString(payload, offset + 39, apiKeyLength) : null;
            // Only a kind byte of 0x01 yields HttpTraceDetails; every other value gives the plain
            // type.
            if (payload[offset] == 0x01)
            {
                result = new HttpTraceDetails(processId, threadId, sequenceNo, apiKey);
            }
            else
            {
                result = new TraceDetails(processId, threadId, sequenceNo, apiKey);
            }
            result.Timestamp = new DateTime(BitConverter.ToInt64(payload, offset + 13));
            result.Frequency = BitConverter.ToInt64(payload, offset + 21);
            entryPointId = BitConverter.ToInt32(payload, offset + 29);
            result.TerminationReason = (TerminationReason)BitConverter.ToInt32(payload, offset + 33);
            

            // The header is 39 fixed bytes plus the key, and ASCII maps each character to one
            // byte, so a 10-character key moves offset by 49 while a null key adds nothing.
            offset += 39;
            if (apiKey != null)
            {
                offset += apiKey.Length;
            }

            return result;
        }
    }
}
