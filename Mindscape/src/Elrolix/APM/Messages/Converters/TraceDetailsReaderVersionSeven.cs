/*
 * Schema 7 reader that adds decoding of the Tags section, the last section in the version 7
 * schema, and inherits everything else from the version 6 reader. Tags arrive as a dictionary of
 * UTF-8 strings followed by index lists referring to it by UInt16 position: one list for the trace
 * and one per call id.
 */
namespace Mindscape.Elrolix.APM.Messages.Converters
{
    using System;
    using System.Text;

    using Mindscape.Elrolix.APM.Messages.Binary;

    /// <summary>
    /// Current version
    /// </summary>
    public class TraceDetailsReaderVersionSeven : TraceDetailsReaderVersionSix
    {
        private const int USHORT_BYTE_LENGTH = sizeof(ushort); // = 2
        private const int INT_BYTE_LENGTH = sizeof(int); // = 4

        /// <inheritdoc />
        public override void ReadTags(TraceDetails trace, ref byte[] payload, ref int offset)
        {
            var tagIndex = new TagIndex();

            // Dictionary layout: a UInt16 count, then per tag a UInt16 byte length and that many
            // UTF-8 bytes. For example, tags "a" and "bc" take 2 + 3 + 4 = 9 bytes.
            var tagIndexCount = BitConverter.ToUInt16(payload, offset);
            offset += USHORT_BYTE_LENGTH;
            for (var i = 0; i < tagIndexCount; i++)
            {
                var tagLength = BitConverter.ToUInt16(payload, offset);
                offset += USHORT_BYTE_LENGTH;
                var tag = Encoding.UTF8.GetString(payload, offset, tagLength);
                offset += tagLength;
                tagIndex.Add(tag);
            }

            var traceTagCount = BitConverter.ToUInt16(payload, offset);
            offset += USHORT_BYTE_LENGTH;
            // Tags is assigned only when the trace has at least one tag; with none it keeps
            // whatever value it had.
            if (traceTagCount > 0)
            {
                trace.Tags = new Mindscape.SyroRia.Model.Binary.TagCollection();
            }

            for (var tagsRead = 0; tagsRead < traceTagCount; tagsRead++)
            {
                var tagIndexValue = BitConverter.ToUInt16(payload, offset);
                var tag = tagIndex.Get(tagIndexValue);
                // An index for which the dictionary lookup gives null stops decoding with
                // InvalidOperationException. The offset moves past an index only after a
                // successful add.
                if (tag == null)
                {
                    throw new InvalidOperationException(
                        string.Format(
                            "Tag at {0} requested, but tag index has {1} tag(s)",
                            tagIndexValue,
                            tagIndex.Count));
                }

                trace.Tags.Add(tag);
                offset += USHORT_BYTE_LENGTH;
            }

            var callTagCount = BitConverter.ToUInt16(payload, offset);
            offset += USHORT_BYTE_LENGTH;
            // Per-call entries: an Int32 call id, a UInt16 list length and that many UInt16
            // dictionary indexes, each handed to TagCall together with the call id.
            for (var tagsRead = 0; tagsRead < callTagCount; tagsRead++)
            {
                var callId = BitConverter.ToInt32(payload, offset);
                offset += INT_BYTE_LENGTH;

                var tagListLength = BitConverter.ToUInt16(payload, offset);
                offset += USHORT_BYTE_LENGTH;

                for (var callTagsOffset = 0; callTagsOffset < tagListLength; callTagsOffset++)
                {
                    var tagIndexValue = BitConverter.ToUInt16(payload, offset);
                    offset += USHORT_BYTE_LENGTH;

                    var tag = tagIndex.Get(tagIndexValue);

                    trace.TagCall(callId, tag);
                }
            }
        }
    }
}
