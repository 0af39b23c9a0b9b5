/*
 * Schema 1 reader that decodes every trace section from a byte array at a caller-held offset. Each
 * list section starts with an Int16 count, followed by that many records whose fields are read in
 * a fixed order via the inherited Read helpers, which move the offset forward. Records are
 * attached to the trace created by CreateInstanceFromHeader, so that method must run first.
 * ReadVariables relies on ReadMethodCalls having already added the calls it annotates.
 */
namespace Mindscape.Elrolix.APM.Messages.Converters
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Mindscape.Elrolix.APM.Messages.Binary;
    using Mindscape.Elrolix4Net.Attributes;

    /// <summary>
    /// Represents a reader for version 1.
    /// </summary>
    [DoNotProfile]
    public class TraceDetailsReaderVersionOne : VersionedTraceDetailsReaderBase
    {
        /// <inheritdoc />
        public override TraceDetails CreateInstanceFromHeader(ref byte[] payload, ref int offset, out int entryPointId)
        {
            TraceDetails trace = null;
            // Header layout: byte 0 is the HTTP flag, where 1 selects HttpTraceDetails. Process
            // id, thread id and sequence number follow at 1, 5 and 9. Then come timestamp ticks at
            // 13, frequency at 21, entry point id at 29, the Int16 API key length at 33 and the
            // ASCII key from 35.
            var processId = BitConverter.ToInt32(payload, offset + 1);
            var threadId = BitConverter.ToInt32(payload, offset + 5);
            var sequenceNo = BitConverter.ToInt32(payload, offset + 9);
            var apiKeyLength = BitConverter.ToInt16(payload, offset + 33);
            var apiKey = apiKeyLength > 0 ? Encoding.ASCII.GetString(payload, offset + 35, apiKeyLength) : null;
            if(payload[offset] == 1)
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
            // The fixed header is 35 bytes, matching HeaderMinimumLengthV1. A key length of zero
            // or less gives a null key and no extra skip.
            offset = offset + 35;
            if (apiKey != null)
            {
                offset = offset + apiKey.Length;
            }

            return trace;
        }

        /// <inheritdoc />
        public override void ReadMethods(TraceDetails result, ref byte[] payload, ref int offset)
        {
            // Each section method except ReadHttpDetails rejects a null trace with
            // ArgumentNullException before reading anything.
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            // Method info records are added through result.Add, while queries, externals and
            // exceptions below go straight into their collections.
            var methodInfos = ReadInt16(ref payload, ref offset);
            for (var i = 0; i < methodInfos; i++)
            {
                // Method info
                var methodInfo = new ProfiledMethodInfo();
                methodInfo.FunctionId = ReadInt32(ref payload, ref offset);
                methodInfo.ClassName = ReadString(ref payload, ref offset);
                methodInfo.MethodName = ReadString(ref payload, ref offset);
                result.Add(methodInfo);
            }
        }

        /// <inheritdoc />
        public override void ReadQueries(TraceDetails result, ref byte[] payload, ref int offset)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            var queryInfos = ReadInt16(ref payload, ref offset);
            // Each query record is an Int32 id followed by provider, host, database, command text
            // and wildcarded command text strings, in that order.
            for (var i = 0; i < queryInfos; i++)
            {
                // Query info
                var queryInfo = new ProfiledQueryInfo();
                queryInfo.QueryId = ReadInt32(ref payload, ref offset);
                queryInfo.Provider = ReadString(ref payload, ref offset);
                queryInfo.Host = ReadString(ref payload, ref offset);
                queryInfo.Database = ReadString(ref payload, ref offset);
                queryInfo.CommandText = ReadString(ref payload, ref offset);
                queryInfo.WildcardedCommandText = ReadString(ref payload, ref offset);
                result.Queries.Add(queryInfo);
            }
        }

        /// <inheritdoc />
        public override void ReadExternals(TraceDetails result, ref byte[] payload, ref int offset)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            var externalCallInfos = ReadInt16(ref payload, ref offset);
            for (var i = 0; i < externalCallInfos; i++)
            {
                // External call info
                var externalCallInfo = new ProfiledExternalCallInfo();
                // An external call info is an Int32 call id followed by a URL string.
                externalCallInfo.CallId = ReadInt32(ref payload, ref offset);
                externalCallInfo.Url = ReadString(ref payload, ref offset);
                result.ExternalCalls.Add(externalCallInfo);
            }
        }

        /// <inheritdoc />
        public override void ReadExceptions(TraceDetails result, ref byte[] payload, ref int offset)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            var exceptions = ReadInt16(ref payload, ref offset);
            for (var i = 0; i < exceptions; i++)
            {
                var exceptionDetails = new ProfiledExceptionDetails();
                exceptionDetails.ExceptionId = ReadInt32(ref payload, ref offset);
                exceptionDetails.ClassName = ReadString(ref payload, ref offset);
                result.Exceptions.Add(exceptionDetails);
            }
        }

        /// <inheritdoc />
        public override void ReadMethodCalls(TraceDetails result, ref byte[] payload, ref int offset)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            // Each method call is the base fields from ReadBaseCall followed by instance id,
            // function id, source and error count. The schema 4 reader extends this record.
            var methodCalls = ReadInt16(ref payload, ref offset);
            for (var i = 0; i < methodCalls; i++)
            {
                var methodCall = new ProfiledMethodCall();
                ReadBaseCall(methodCall, ref payload, ref offset);
                methodCall.InstanceId = ReadUInt64(ref payload, ref offset);
                methodCall.FunctionId = ReadInt32(ref payload, ref offset);
                methodCall.Source = (MethodCallSource)ReadInt32(ref payload, ref offset);
                methodCall.ErrorCount = ReadInt32(ref payload, ref offset);

                result.Add(methodCall);
            }
        }

        /// <inheritdoc />
        public override void ReadQueryCalls(TraceDetails result, ref byte[] payload, ref int offset)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            var queryCalls = ReadInt16(ref payload, ref offset);
            for (var i = 0; i < queryCalls; i++)
            {
                // Query, external, exception and thread call records all start with the base
                // fields from ReadBaseCall, then add their own ids.
                var queryCall = new ProfiledQueryCall();
                ReadBaseCall(queryCall, ref payload, ref offset);
                queryCall.QueryId = ReadInt32(ref payload, ref offset);
                result.Add(queryCall);
            }
        }

        /// <inheritdoc />
        public override void ReadExternalCalls(TraceDetails result, ref byte[] payload, ref int offset)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            var externalCalls = ReadInt16(ref payload, ref offset);
            for (var i = 0; i < externalCalls; i++)
            {
                var externalCall = new ProfiledExternalCall();
                ReadBaseCall(externalCall, ref payload, ref offset);
                externalCall.CallId = ReadInt32(ref payload, ref offset);
                result.Add(externalCall);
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
                exceptionCall.CorrelationId = ReadString(ref payload, ref offset);
                result.Add(exceptionCall);
            }
        }

        /// <inheritdoc />
        public override void ReadThreadCalls(TraceDetails result, ref byte[] payload, ref int offset)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            var threadCalls = ReadInt16(ref payload, ref offset);
            for (var i = 0; i < threadCalls; i++)
            {
                var threadCall = new ProfiledThreadCall();
                ReadBaseCall(threadCall, ref payload, ref offset);
                threadCall.ThreadId = ReadInt32(ref payload, ref offset);
                threadCall.SequenceNo = ReadInt32(ref payload, ref offset);
                result.Add(threadCall);
            }
        }

        /// <inheritdoc />
        public override void ReadVariables(TraceDetails result, ref byte[] payload, ref int offset)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            // Each variable record is an Int32 call id, an Int16 byte size and the serialized
            // VariableInfo.
            var variableCount = ReadInt16(ref payload, ref offset);
            // A zero or negative count skips building the lookup entirely.
            if (variableCount > 0)
            {
                // Variable payload for calls are seen as a late addition in the payload, thus we are iterating over all method calls.
                var calls = new Dictionary<int, ProfiledMethodCall>();
                // Index method calls by id once, so each variable is matched by a dictionary
                // lookup. When two calls share an id, the later one wins.
                foreach (var call in result.Calls.OfType<ProfiledMethodCall>())
                {
                    calls[call.Id] = call;
                }

                for (var i = 0; i < variableCount; i++)
                {
                    var callId = ReadInt32(ref payload, ref offset);
                    var variableSize = ReadInt16(ref payload, ref offset);

                    // Parse reads from a stream over the whole payload positioned at offset. The
                    // offset is advanced by the size prefix afterwards, whether or not a matching
                    // call was found.
                    using (var strmPayload = new System.IO.MemoryStream(payload))
                    {
                        strmPayload.Seek(offset, System.IO.SeekOrigin.Begin);
                        var variable = VariableInfo.Parse(strmPayload);

                        try
                        {
                            // A call id absent from the dictionary throws KeyNotFoundException,
                            // caught below, so that variable is dropped while parsing continues.
                            // The first variable for a call creates its Arguments list.
                            ProfiledMethodCall call = calls[callId];
                            if (call.Arguments == null)
                            {
                                call.Arguments = new List<VariableInfo>();
                            }

                            call.Arguments.Add(variable);
                        }
                        catch (KeyNotFoundException)
                        {
                            // Missing call, might be the root/entry point call
                        }
                    }

                    offset += variableSize;
                }
            }
        }

        /// <inheritdoc />
        public override void ReadBlob(TraceDetails result, ref byte[] payload, ref int offset)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            // Only an availability flag of exactly 1 means a blob follows. Any other value
            // consumes just the flag and leaves the trace's blob untouched.
            var available = ReadInt16(ref payload, ref offset);
            if (available == 1)
            {
                var size = ReadInt32(ref payload, ref offset);
                var remaining = payload.Length - offset;
                // Guard the Int32 size against the bytes left. With a 200-byte payload and offset
                // 150, 50 remain, so a size of 60, or any negative size, throws instead of reading
                // past the end.
                if (size < 0 || size > remaining)
                {
                    throw new ArgumentException(string.Format("Blob size does not fit the payload, {0} indicated, {1} available", size, remaining));
                }

                result.Blob = ReadBytes(ref payload, ref offset, size);
            }
        }

        /// <inheritdoc />
        public override void ReadHttpDetails(HttpTraceDetails result, ref byte[] payload, ref int offset)
        {
            // The fields are consumed even when result is null, as it is for traces that are not
            // HTTP, so the offset stays aligned for the Blob section.
            var available = ReadInt16(ref payload, ref offset);
            if (available == 1)
            {
                var statusCode = ReadInt32(ref payload, ref offset);
                var url = ReadString(ref payload, ref offset);
                var verb = ReadString(ref payload, ref offset);
                var wildcardedUrl = ReadString(ref payload, ref offset);
                if (result != null)
                {
                    result.StatusCode = statusCode;
                    result.Url = url;
                    result.Verb = verb;
                    result.WildcardedUrl = wildcardedUrl;
                }
            }
        }

        /// <inheritdoc />
        public override void ReadTags(TraceDetails trace, ref byte[] payload, ref int offset)
        {
        }
    }
}
