/*
 * Reads the method-call section of a trace payload into the given TraceDetails. The section is a
 * two-byte count followed by one record per call. ReadBaseCall reads the shared part of each
 * record and the remaining fields are read here. Each call is added to result in payload order.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix4Net.Attributes;
using System;
namespace Mindscape.Elrolix.APM.Messages.Converters
{
    [DoNotProfile]
    public class TraceDetailsReaderVersionTwo : TraceDetailsReaderVersionOne
    {
        /// <summary>
        /// Reads the method calls.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <param name="payload">The payload.</param>
        /// <param name="offset">The offset.</param>
        /// <exception cref="System.ArgumentNullException">result</exception>
        public override void ReadMethodCalls(TraceDetails result, ref byte[] payload, ref int offset)
        {
            // Checked before any read, so a null result leaves offset where it was.
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }
            // A zero or negative count adds no calls and reads nothing more.
            short callCount = ReadInt16(ref payload, ref offset);
            for (int index = 0; index < callCount; index++)
            {
                ProfiledMethodCall call = new ProfiledMethodCall();
                ReadBaseCall(call, ref payload, ref offset);
                // From InstanceId through ProcessingDuration, this order matches what
                // WriteMethodCalls in the version-four writer emits after its first four fields.
                call.InstanceId = ReadUInt64(ref payload, ref offset);
                call.FunctionId = ReadInt32(ref payload, ref offset);
                call.Source = (MethodCallSource)ReadInt32(ref payload, ref offset);
                call.ErrorCount = ReadInt32(ref payload, ref offset);
                call.InstanceCount = ReadInt32(ref payload, ref offset);
                call.MinDuration = ReadInt64(ref payload, ref offset);
                call.MaxDuration = ReadInt64(ref payload, ref offset);
                call.ProcessingDuration = ReadInt64(ref payload, ref offset);
                result.Add(call);
            }
        }
    }
}
