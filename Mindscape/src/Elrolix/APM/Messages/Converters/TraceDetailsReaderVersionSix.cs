/*
 * Reads the schema 6 header sequentially through the Read helpers instead of at fixed positions.
 * It adds the trace duration after the owner thread id and moves the API key to the end. All other
 * sections come from the version 5 reader.
 */
namespace Mindscape.Elrolix.APM.Messages.Converters
{
    using System.Text;

    using Mindscape.Elrolix.APM.Messages.Binary;
    using Mindscape.Elrolix4Net.Attributes;

    /// <summary>
    /// Next-gen reader for trace details.
    /// </summary>
    [DoNotProfile]
    public class TraceDetailsReaderVersionSix : TraceDetailsReaderVersionFive
    {
        /// <inheritdoc />
        public override TraceDetails CreateInstanceFromHeader(ref byte[] payload, ref int offset, out int entryPointId)
        {
            TraceDetails trace = null;
            var isHttpDetailsPresent = ReadByte(ref payload, ref offset);
            var processId = ReadInt32(ref payload, ref offset);
            var threadId = ReadInt32(ref payload, ref offset);
            var sequenceNo = ReadInt32(ref payload, ref offset);
            if (isHttpDetailsPresent == 1)
            {
                // The trace is built without a key, and ApiKey is set only when a key is present,
                // since the key comes after all fixed fields.
                trace = new HttpTraceDetails(processId, threadId, sequenceNo, null);
            }
            else
            {
                trace = new TraceDetails(processId, threadId, sequenceNo, null);
            }

            trace.Timestamp = ReadDateTime(ref payload, ref offset);
            trace.Frequency = ReadInt64(ref payload, ref offset);
            entryPointId = ReadInt32(ref payload, ref offset);
            trace.TerminationReason = (TerminationReason)ReadInt32(ref payload, ref offset);
            trace.ThreadingStyle = (ThreadingStyle)ReadInt32(ref payload, ref offset);
            trace.OwnerThreadId = ReadInt32(ref payload, ref offset);
            trace.Duration = ReadInt64(ref payload, ref offset);
            var apiKeyLength = ReadInt16(ref payload, ref offset);
            // The key is decoded with Encoding directly, which does not move offset, so offset is
            // advanced by hand. ASCII gives one byte per character.
            var apiKey = apiKeyLength > 0 ? Encoding.ASCII.GetString(payload, offset, apiKeyLength) : null;
            if (apiKey != null)
            {
                trace.ApiKey = apiKey;
                offset = offset + apiKey.Length;
            }

            return trace;
        }
    }
}
