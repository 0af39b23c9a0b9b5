/*
 * Schema 4 reader that changes only how method calls and exception calls are decoded, inheriting
 * every other section from the version 3 reader. Both methods read an Int16 record count, then
 * fixed-order fields per record, advancing the shared offset through the Read helpers. Field order
 * here must match the schema 4 writer exactly.
 */
namespace Mindscape.Elrolix.APM.Messages.Converters
{
    using System;
    using System.IO;

    using Mindscape.Elrolix.APM.Messages.Binary;
    using Mindscape.Elrolix4Net.Attributes;

    /// <summary>
    /// Reader for schema V4. Method calls additionally contain instance counts, durations and return values,
    /// and exception calls contain an instance id, thus the methods for reading these calls are overridden.
    /// </summary>
    [DoNotProfile]
    public class TraceDetailsReaderVersionFour : TraceDetailsReaderVersionThree
    {
        /// <inheritdoc />
        public override void ReadMethodCalls(TraceDetails result, ref byte[] payload, ref int offset)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            // A zero or negative count reads no records and leaves the offset just after the
            // count.
            var methodCalls = ReadInt16(ref payload, ref offset);
            for (var i = 0; i < methodCalls; i++)
            {
                var methodCall = new ProfiledMethodCall();
                ReadBaseCall(methodCall, ref payload, ref offset);
                methodCall.InstanceId = ReadUInt64(ref payload, ref offset);
                methodCall.FunctionId = ReadInt32(ref payload, ref offset);
                methodCall.Source = (MethodCallSource)ReadInt32(ref payload, ref offset);
                methodCall.ErrorCount = ReadInt32(ref payload, ref offset);
                // Instance count, the three Int64 durations and the tail flag are the fields this
                // schema adds after the version 1 method call fields.
                methodCall.InstanceCount = ReadInt32(ref payload, ref offset);
                methodCall.MinDuration = ReadInt64(ref payload, ref offset);
                methodCall.MaxDuration = ReadInt64(ref payload, ref offset);
                methodCall.ProcessingDuration = ReadInt64(ref payload, ref offset);
                methodCall.IsTail = ReadBoolean(ref payload, ref offset);

                // The optional return value is prefixed by its byte size. VariableInfo.Parse reads
                // from a stream over the whole payload positioned at offset, and the offset is
                // then advanced by the size prefix, not by what Parse consumed. The prefix alone
                // therefore decides where the next call starts.
                var variableSize = ReadInt16(ref payload, ref offset);
                if (variableSize > 0)
                {
                    using (MemoryStream strmPayload = new MemoryStream(payload))
                    {
                        strmPayload.Seek(offset, SeekOrigin.Begin);
                        methodCall.ReturnValue = VariableInfo.Parse(strmPayload);
                    }

                    offset += variableSize;
                }

                result.Add(methodCall);
            }
        }

        /// <inheritdoc />
        public override void ReadExceptionCalls(TraceDetails result, ref byte[] payload, ref int offset)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            var exceptionCalls = ReadInt16(ref payload, ref offset);
            for (var i = 0; i < exceptionCalls; i++)
            {
                // Base
                var exceptionCall = new ProfiledExceptionCall();
                ReadBaseCall(exceptionCall, ref payload, ref offset);

                // Exception call
                exceptionCall.ExceptionId = ReadInt32(ref payload, ref offset);
                // Unlike version 1, an UInt64 instance id sits between the exception id and the
                // correlation id.
                exceptionCall.InstanceId = ReadUInt64(ref payload, ref offset);
                exceptionCall.CorrelationId = ReadString(ref payload, ref offset);
                result.Add(exceptionCall);
            }
        }
    }
}
