/*
 * Version two writer that overrides only the method-call section, writing each ProfiledMethodCall
 * as a fixed 72-byte record that also carries the aggregate fields from merged calls; every other
 * section comes from the version one writer.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix4Net.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
    [DoNotProfile]
    public class TraceDetailsWriterVersionTwo: TraceDetailsWriterVersionOne
    {
        public override byte[] WriteMethodCalls(ITraceDetails details)
        {
            // No calls, or none that are method calls, return the shared two-byte empty header, a
            // zero count.
            if (details.Calls == null)
                return EmptyHeader;

            var methodCalls = details
                                .Calls
                                .OfType<ProfiledMethodCall>()
                                .ToList();
            if (methodCalls.Count == 0)
                return EmptyHeader;

            // 4+4+8+8+8+4+4+4+4+8+8+8 bytes for the fields written below, in that order; adding or
            // resizing a field must change this.
            const int stride = 72;
            // A two-byte count followed by the records, e.g. 3 calls take 2 + 216 = 218 bytes.
            var bytes = new byte[2 + (stride * methodCalls.Count)];
            BitConverter.GetBytes((short)methodCalls.Count).CopyTo(bytes, 0);
            int offset = 2;
            foreach (var m in methodCalls)
            {
                // The first 24 bytes (Id, ParentId, Timestamp, Duration) follow the order
                // ReadBaseCall reads.
                BitConverter.GetBytes(m.Id).CopyTo(bytes, offset);
                offset += 4;

                BitConverter.GetBytes(m.ParentId).CopyTo(bytes, offset);
                offset += 4;

                BitConverter.GetBytes(m.Timestamp).CopyTo(bytes, offset);
                offset += 8;

                BitConverter.GetBytes(m.Duration).CopyTo(bytes, offset);
                offset += 8;

                BitConverter.GetBytes(m.InstanceId).CopyTo(bytes, offset);
                offset += 8;

                BitConverter.GetBytes(m.FunctionId).CopyTo(bytes, offset);
                offset += 4;

                // The source enum is stored as its int value.
                BitConverter.GetBytes((int)m.Source).CopyTo(bytes, offset);
                offset += 4;

                BitConverter.GetBytes(m.ErrorCount).CopyTo(bytes, offset);
                offset += 4;

                BitConverter.GetBytes(m.InstanceCount).CopyTo(bytes, offset);
                offset += 4;

                BitConverter.GetBytes(m.MinDuration).CopyTo(bytes, offset);
                offset += 8;

                BitConverter.GetBytes(m.MaxDuration).CopyTo(bytes, offset);
                offset += 8;

                BitConverter.GetBytes(m.ProcessingDuration).CopyTo(bytes, offset);
                offset += 8;
            }
            return bytes;
        }
    }
}
