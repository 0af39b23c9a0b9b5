/*
 * Reads the schema 5 trace header. It adds termination reason, threading style and owner thread id
 * to the version 1 layout and moves the API key length from byte 33 to byte 45. All other sections
 * are read by the inherited version 4 logic.
 */
namespace Mindscape.Elrolix.APM.Messages.Converters
{
    using System;
    using System.Text;

    using Mindscape.Elrolix.APM.Messages.Binary;
    using Mindscape.Elrolix4Net.Attributes;

    /// <summary>
    /// Reader for schema V5. The header additionally contains the termination reason,
    /// the threading style and the owner thread, thus the header reading is overridden.
    /// </summary>
    [DoNotProfile]
    public class TraceDetailsReaderVersionFive : TraceDetailsReaderVersionFour
    {
        /// <inheritdoc />
        public override TraceDetails CreateInstanceFromHeader(ref byte[] payload, ref int offset, out int entryPointId)
        {
            TraceDetails trace = null;
            // Fields are read at fixed positions from the header start rather than sequentially,
            // and offset is moved only once, at the end. Byte 0 is the HTTP flag checked below,
            // and the new fields sit at 33, 37 and 41.
            var processId = BitConverter.ToInt32(payload, offset + 1);
            var threadId = BitConverter.ToInt32(payload, offset + 5);
            var sequenceNo = BitConverter.ToInt32(payload, offset + 9);
            var apiKeyLength = BitConverter.ToInt16(payload, offset + 45);
            var apiKey = apiKeyLength > 0 ? Encoding.ASCII.GetString(payload, offset + 47, apiKeyLength) : null;
            if (payload[offset] == 1)
            {
                trace = new HttpTraceDetails(processId, threadId, sequenceNo, apiKey);
            }
            else
            {
                trace = new TraceDetails(processId, threadId, sequenceNo, apiKey);
            }

            trace.Timestamp = new DateTime(BitConverter.ToInt64(payload, offset + 13));
            trace.Frequency = BitConverter.ToInt64(payload, offset + 21);
            entryPointId = BitConverter.ToInt32(payload, offset + 29);
            trace.TerminationReason = (TerminationReason)BitConverter.ToInt32(payload, offset + 33);
            trace.ThreadingStyle = (ThreadingStyle)BitConverter.ToInt32(payload, offset + 37);
            trace.OwnerThreadId = BitConverter.ToInt32(payload, offset + 41);
            // Skip the 47 fixed bytes plus the ASCII key, which is one byte per character, so a
            // 10-byte key advances offset by 57.
            offset = offset + 47;
            if (apiKey != null)
            {
                offset = offset + apiKey.Length;
            }

            return trace;
        }
    }
}
