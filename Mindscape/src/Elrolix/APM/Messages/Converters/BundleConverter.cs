/*
 * Converts profiler trace bundles in both directions between the in-process trace model
 * (DetailsBundle, ITraceDetails, ProfiledCall) and the message model (TraceBundle, TraceMessage,
 * TraceCallMessage). Going to messages, each trace's flat call list is rebuilt into a parent/child
 * tree keyed by call id. Tick timings become microsecond offsets from the trace's entry point,
 * shifted by how far a thread trace started after the primary trace. Going back, method, query,
 * external call and exception metadata is gathered first into a TraceMetadataHolder so the tree
 * can be flattened against it. The flattened calls' microsecond values are then turned back into
 * ticks using the trace's frequency.
 */
using System.Collections.Generic;
using Elrolix310Attributes = Mindscape.Elrolix4Net.Attributes;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Utilities;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
    /// <summary>
    /// A static class that contains helper methods for converting to and from TraceBundles and TraceDetailsBundles.
    /// </summary>
    public static class BundleConverter
    {
        /// <summary>
        /// Converts the specified <see cref="DetailsBundle"/> to a <see cref="TraceBundle"/>.
        /// </summary>
        /// <param name="binary">The binary bundle.</param>
        /// <returns>The TraceBundle result of the conversion</returns>
        public static TraceBundle Convert(DetailsBundle binary)
        {
            // Without a primary trace there is no bundle to build, so null is returned rather than
            // a bundle holding only thread traces.
            if (binary.PrimaryTrace == null)
                return null;
            // Each thread trace is offset by the gap between its entry point and the primary's, in
            // ticks; for example entry timestamps 1500 and 1000 give a delta of 500, which
            // BuildCallTree converts to microseconds with the thread's own frequency. The primary
            // and every thread trace must therefore have an entry point, or the subtraction in the
            // lambda fails before BuildCallTree's own check runs.
            return new TraceBundle(
                ConvertTraceToMessage(binary.PrimaryTrace, 0),
                binary.ThreadTraces == null ? new TraceMessage[0] : binary.ThreadTraces.Select(s => ConvertTraceToMessage(s, s.EntryPoint.Timestamp - binary.PrimaryTrace.EntryPoint.Timestamp)).ToArray())
            {
                // The key travels on the bundle only; the reverse conversion hands it to every
                // rebuilt trace.
                ApiKey = binary.ApiKey
            };
        }

        /// <summary>
        /// Converts the specified <see cref="TraceBundle"/> to a <see cref="DetailsBundle"/>.
        /// </summary>
        /// <param name="message">The message bundle.</param>
        /// <returns>The DetailsBundle result of the conversion</returns>
        public static DetailsBundle Convert(TraceBundle message)
        {
            // Mirrors the other overload: no primary trace means no bundle.
            if (message.PrimaryTrace == null)
                return null;
            // The bundle's single ApiKey is passed into the constructor of the primary trace and
            // of every thread trace.
            return new DetailsBundle(
                ConvertMessageToTrace(message.PrimaryTrace, message.ApiKey),
                message.ThreadTraces == null ? new List<ITraceDetails>() : message.ThreadTraces.Select(s => ConvertMessageToTrace(s, message.ApiKey)).ToList());
        }

        /// <summary>
        /// Builds one TraceMessage from a trace; timestampDelta is in the trace's own ticks and is
        /// 0 for the primary trace.
        /// </summary>
        private static TraceMessage ConvertTraceToMessage(ITraceDetails details, long timestampDelta)
        {
            // Null details give a null message, which the thread-trace projection will place into
            // the array as is.
            if (details == null)
                return null;

            // Duration stays in ticks on the trace but is reported here in microseconds, converted
            // with the trace's own Frequency.
            var message = new TraceMessage
                {
                    ProcessId = details.ProcessId,
                    ThreadId = details.ThreadId,
                    OwnerThreadId = details.OwnerThreadId,
                    Timestamp = details.Timestamp,
                    SequenceNo = details.SequenceNo,
                    Frequency = details.Frequency,
                    TerminationReason = details.TerminationReason,
                    TimeInMicroseconds = TimeUtils.ConvertToMicroseconds(details.Duration, details.Frequency),
                    ThreadingStyle = details.ThreadingStyle
                };

            // Only HTTP traces get a transaction; BuildTransactionMessage still yields null for
            // one whose Url is null, and such a message is later rebuilt as a plain TraceDetails.
            if (details is HttpTraceDetails)
            {
                message.Transaction = BuildTransactionMessage(details as HttpTraceDetails);
            }

            // The call tree is built with the message itself passed in so that calls whose parent
            // is not found can be collected on its Orphans list.
            message.Call = BuildCallTree(details, timestampDelta, message);

            foreach (var query in details.Queries)
            {
                message.Queries.Add(BuildQueryMessage(query));
            }
            foreach (var call in details.ExternalCalls)
            {
                message.ExternalCalls.Add(BuildExternalCallMessage(call));
            }
            foreach (var ex in details.Exceptions)
            {
                message.Exceptions.Add(BuildExceptionMessage(ex));
            }
            return message;
        }

        /// <summary>
        /// Rebuilds a trace from a message; the concrete type depends only on whether a transaction
        /// is present.
        /// </summary>
        private static ITraceDetails ConvertMessageToTrace(TraceMessage message, string apiKey)
        {
            if (message == null)
                return null;

            var trace = message.Transaction == null
                            ? new TraceDetails(message.ProcessId, message.ThreadId, message.SequenceNo, apiKey)
                            : new HttpTraceDetails(message.ProcessId, message.ThreadId, message.SequenceNo, apiKey);

            // Frequency is set before the call loop below because every microsecond value is
            // converted back to ticks with it.
            trace.Frequency = message.Frequency;
            trace.Timestamp = message.Timestamp;
            trace.TerminationReason = message.TerminationReason;

            // All metadata is collected before any call is flattened, since CollapseCallTree
            // resolves method calls to FunctionIds through these lists.
            var metadata = new TraceMetadataHolder();
            // FunctionIds are assigned afresh starting at 1 in depth-first order of first
            // appearance, so they need not match the ids of the trace the message came from.
            var nextFunctionId = 1;
            metadata.MethodInfos.AddRange(ExtractMethodInfos(message.Call, ref nextFunctionId));
            metadata.QueryInfos.AddRange(ConvertQueryInfos(message.Queries));
            metadata.ExternalCallInfos.AddRange(ConvertExternalCallInfos(message.ExternalCalls));
            metadata.Exceptions.AddRange(ConvertExceptionDetails(message.Exceptions));
            
            // Only the tree under message.Call is flattened, so calls held in the message's
            // Orphans list do not reach the rebuilt trace.
            foreach (var call in CollapseCallTree(metadata, message.Call))
            {
                // After flattening, Duration and Timestamp still hold microseconds (offset and
                // length) and are converted here in place; Timestamp ends up as ticks after the
                // entry point, not an absolute timestamp.
                call.Duration = TimeUtils.ConvertToTicks(call.Duration, trace.Frequency);
                call.Timestamp = TimeUtils.ConvertToTicks(call.Timestamp, trace.Frequency);
                // Only method calls carry processing, min and max durations, so only they need the
                // extra conversions.
                var methodCall = call as ProfiledMethodCall;
                if (methodCall != null)
                {
                    methodCall.ProcessingDuration = TimeUtils.ConvertToTicks(methodCall.ProcessingDuration, trace.Frequency);
                    methodCall.MinDuration = TimeUtils.ConvertToTicks(methodCall.MinDuration, trace.Frequency);
                    methodCall.MaxDuration = TimeUtils.ConvertToTicks(methodCall.MaxDuration, trace.Frequency);
                }
                trace.Add(call);
            }

            // The cast can only succeed when Transaction was non-null at construction, so this
            // guard and the type check agree.
            if (message.Transaction != null)
            {
                var httpTrace = trace as HttpTraceDetails;
                if (httpTrace != null)
                {
                    httpTrace.Verb = message.Transaction.HttpMethod;
                    httpTrace.StatusCode = message.Transaction.StatusCode;
                    httpTrace.Url = message.Transaction.Url;
                    httpTrace.WildcardedUrl = message.Transaction.WildcardedUrl;
                }
            }

            // Metadata is attached after the calls; the lists were filled earlier only so the
            // calls could be resolved against them.
            trace.Methods.AddRange(metadata.MethodInfos);
            trace.Queries.AddRange(metadata.QueryInfos);
            trace.ExternalCalls.AddRange(metadata.ExternalCallInfos);
            trace.Exceptions.AddRange(metadata.Exceptions);

            return trace;
        }

        [Elrolix310Attributes.DoNotProfile]
        private static List<ProfiledMethodInfo> ExtractMethodInfos(TraceCallMessage call, ref int nextFunctionId)
        {
            var methodInfos = new List<ProfiledMethodInfo>();
            if (call == null)
                return methodInfos;

            // Query, external, exception and thread calls are left out because they are not
            // methods; their descendants are still visited.
            if (call.Type == TraceCallType.Method 
             || call.Type == TraceCallType.System 
             || call.Type == TraceCallType.KnownLibrary 
             || call.Type == TraceCallType.WaitForUserInput 
             || call.Type == TraceCallType.WaitForSyncronization)
            {
                var existing = methodInfos.SingleOrDefault(r => r.ClassName == call.ClassName && r.MethodName == call.MethodName);
                if (existing == null)
                {
                    methodInfos.Add(new ProfiledMethodInfo() { FunctionId = nextFunctionId++, ClassName = call.ClassName, MethodName = call.MethodName });
                }
            }

            // nextFunctionId is shared by reference, so ids stay unique across the whole tree, not
            // just within one branch.
            foreach (var child in call.Children)
            {
                foreach (var childMethodInfo in ExtractMethodInfos(child, ref nextFunctionId))
                {
                    // A child's infos are merged into this level only when the same class and
                    // method are not already present, so the copy seen first in depth-first order
                    // wins.
                    var existing = methodInfos.SingleOrDefault(r => r.ClassName == childMethodInfo.ClassName && r.MethodName == childMethodInfo.MethodName);
                    if (existing == null)
                    {
                        methodInfos.Add(childMethodInfo);
                    }
                }
            }
            return methodInfos;
        }

        [Elrolix310Attributes.DoNotProfile]
        private static List<ProfiledQueryInfo> ConvertQueryInfos(List<TraceQueryMessage> queries)
        {
            var result = new List<ProfiledQueryInfo>();
            foreach (var query in queries)
            {
                result.Add(new ProfiledQueryInfo()
                {
                    QueryId = query.Id,
                    Host = query.Host,
                    Database = query.Parameters == null ? null : query.Parameters.FirstOrDefault(p => p.Key == "DB").Value,
                    Provider = query.Provider,
                    CommandText = query.CommandText,
                    WildcardedCommandText = query.WildcardedCommandText
                });
            }
            return result;
        }

        [Elrolix310Attributes.DoNotProfile]
        private static List<ProfiledExternalCallInfo> ConvertExternalCallInfos(List<TraceExternalApiMessage> externalCalls)
        {
            var result = new List<ProfiledExternalCallInfo>();
            foreach (var call in externalCalls)
            {
                result.Add(new ProfiledExternalCallInfo()
                {
                    CallId = call.Id,
                    Url = call.Uri
                });
            }
            return result;
        }

        [Elrolix310Attributes.DoNotProfile]
        private static IEnumerable<ProfiledExceptionDetails> ConvertExceptionDetails(List<TraceExceptionMessage> exceptions)
        {
            var result = new List<ProfiledExceptionDetails>();
            foreach (var ex in exceptions)
            {
                result.Add(new ProfiledExceptionDetails()
                {
                    ExceptionId = ex.Id,
                    ClassName = ex.ClassName
                });
            }
            return result;
        }

        [Elrolix310Attributes.DoNotProfile]
        private static TraceTransactionMessage BuildTransactionMessage(HttpTraceDetails trace)
        {
            // A transaction is only worth sending with a Url; without one the message carries no
            // transaction at all.
            if (trace == null || trace.Url == null)
                return null;
            return new TraceTransactionMessage
            {
                Url = trace.Url,
                WildcardedUrl = trace.WildcardedUrl,
                HttpMethod = trace.Verb,
                StatusCode = trace.StatusCode
            };
        }

        /// <summary>
        /// Rebuilds the call tree from the trace's flat call list; returns null for a trace without
        /// calls.
        /// </summary>
        private static TraceCallMessage BuildCallTree(ITraceDetails details, long timestampDelta, TraceMessage traceMessage)
        {
            if (details == null || details.Calls.Count == 0)
                return null;

            // The delta is converted with this trace's frequency and added to every offset,
            // placing thread calls on the primary trace's timeline.
            var timestampMicrosecondsDelta = TimeUtils.ConvertToMicroseconds(timestampDelta, details.Frequency);

            var messagesById = new Dictionary<int, TraceCallMessage>();

            var methodLookup = new Dictionary<int, ProfiledMethodInfo>();
            // Dictionary.Add throws ArgumentException if two method infos share a FunctionId.
            details.Methods.ForEach(m => methodLookup.Add(m.FunctionId, m));

            // Every call offset is measured from the entry point, so without one no offsets can be
            // computed.
            if (details.EntryPoint == null)
                throw new System.NotSupportedException("Traces without entrypoints are not supported for conversion");

            if (!methodLookup.ContainsKey(details.EntryPoint.FunctionId))
                throw new System.NotSupportedException(string.Format("Entrypoint is an unknown method: {0}", details.EntryPoint.FunctionId));

            // The root is converted before the loop and registered under the entry point's id, so
            // the entry point is skipped when it turns up again in Calls.
            var root = ConvertMethodCallToMessage(details, details.EntryPoint, methodLookup[details.EntryPoint.FunctionId]);
            root.Offset += timestampMicrosecondsDelta;
            messagesById.Add(details.EntryPoint.Id, root);

            foreach (var call in details.Calls)
            {
                // Removed calls are skipped, and so is any later call whose id is already
                // registered.
                if (messagesById.ContainsKey(call.Id) || call.Removed)
                    continue;

                // A method call whose FunctionId has no method info makes the dictionary indexer
                // throw KeyNotFoundException.
                var newCall = BuildCallMessage(details, call, methodLookup);
                if (newCall != null)
                {
                    newCall.Offset += timestampMicrosecondsDelta;
                    // A parent must appear earlier in Calls than its children to be found here. A
                    // negative ParentId attaches the call nowhere, although it is still registered
                    // below so its own children can attach to it.
                    if (call.ParentId >= 0)
                    {
                        if (messagesById.ContainsKey(call.ParentId))
                        {
                            messagesById[call.ParentId].Children.Add(newCall);
                        }
                        else
                        {
                            // This is an orphan
                            if (traceMessage.Orphans == null)
                                traceMessage.Orphans = new List<TraceCallMessage>();
                            // A call whose parent is missing, removed, or of an unsupported type
                            // is kept on the message's Orphans list instead of being lost.
                            traceMessage.Orphans.Add(newCall);
                        }
                    }
                    // Only converted calls are registered, so a call that converts to null leaves
                    // its children to become orphans.
                    messagesById.Add(call.Id, newCall);
                }
            }

            return root;
        }

        /// <summary>
        /// Flattens a message tree into profiled calls. The root gets ParentId 0, and thread calls
        /// keep their message ids.
        /// </summary>
        private static List<ProfiledCall> CollapseCallTree(TraceMetadataHolder metadata, TraceCallMessage message)
        {
            // Starts at the root with parent id 0.
            return CollapseCallTree(metadata, message, 0);
        }

        /// <summary>
        /// Flattens one subtree in pre-order: parent first, then each child's subtree in order.
        /// </summary>
        private static List<ProfiledCall> CollapseCallTree(TraceMetadataHolder metadata, TraceCallMessage message, int parentId)
        {
            var calls = new List<ProfiledCall>();
            if (message == null)
                return calls;
            var profiledCall = ConvertCallMessageToProfiledCall(metadata, message);
            // A message that cannot be converted is dropped together with its whole subtree,
            // because the children are only visited inside this branch.
            if (profiledCall != null)
            {
                profiledCall.ParentId = parentId;
                calls.Add(profiledCall);

                foreach (var child in message.Children)
                {
                    // Children point at the id of the converted call.
                    calls.AddRange(CollapseCallTree(metadata, child, profiledCall.Id));
                }
            }
            return calls;
        }

        [Elrolix310Attributes.DoNotProfile]
        private static ProfiledCall ConvertCallMessageToProfiledCall(TraceMetadataHolder metadata, TraceCallMessage message)
        {
            switch (message.Type)
            {
                case TraceCallType.Query:
                    var queryMessage = message as TraceQueryCallMessage;
                    return AppendTimingData(message, new ProfiledQueryCall()
                        {
                            Id = queryMessage.Id,
                            QueryId = queryMessage.QueryId
                        });
                case TraceCallType.ExternalApi:
                    var externalCallMessage = message as TraceExternalApiCallMessage;
                    return AppendTimingData(message, new ProfiledExternalCall()
                    {
                        Id = externalCallMessage.Id,
                        CallId = externalCallMessage.CallId
                    });
                case TraceCallType.Exception:
                    var exceptionCallMessage = message as TraceExceptionCallMessage;
                    return AppendTimingData(message, new ProfiledExceptionCall()
                    {
                        Id = exceptionCallMessage.Id,
                        ExceptionId = exceptionCallMessage.ExceptionId,
                        CorrelationId = exceptionCallMessage.CorrelationId
                    });
                case TraceCallType.Thread:
                    var threadCallMessage = message as TraceThreadCallMessage;
                    return AppendTimingData(message, new ProfiledThreadCall()
                    {
                        Id = threadCallMessage.Id,
                        ThreadId = threadCallMessage.ThreadId,
                        SequenceNo = threadCallMessage.SequenceNo
                    });
                default:
                    // Every other type, method, system, known library and both wait kinds, is
                    // treated as a method call. It resolves to the FunctionId that
                    // ExtractMethodInfos assigned to the same class and method name, and yields
                    // null (dropping the subtree) if none exists.
                    var method = metadata.MethodInfos.SingleOrDefault(m => m.ClassName == message.ClassName && m.MethodName == message.MethodName);
                    if (method == null)
                        return null;
                    return AppendTimingData(message,
                        new ProfiledMethodCall
                            {
                                Id = message.Id,
                                InstanceId = message.InstanceId,
                                FunctionId = method.FunctionId,
                                ErrorCount = message.ErrorCount,
                                InstanceCount = message.InstanceCount,
                                ProcessingDuration = message.ProcessingTimeInMicroseconds,
                                MinDuration = message.MinTimeInMicroseconds,
                                MaxDuration = message.MaxTimeInMicroseconds,
                                Source = CallTypeToMethodCallSource(message.Type)
                            });
            }
        }

        [Elrolix310Attributes.DoNotProfile]
        private static ProfiledCall AppendTimingData(TraceCallMessage message, ProfiledCall call)
        {
            call.Timestamp = message.Offset;
            call.Duration = message.TimeInMicroseconds;
            return call;
        }

        [Elrolix310Attributes.DoNotProfile]
        private static TraceCallMessage BuildCallMessage(ITraceDetails details, ProfiledCall call, Dictionary<int, ProfiledMethodInfo> methodLookup)
        {
            if (call == null)
                return null;

            if (call is ProfiledQueryCall)
            {
                return ConvertQueryCallToMessage(details, (ProfiledQueryCall)call);
            }
            else if (call is ProfiledExternalCall)
            {
                return ConvertExternalCallToMessage(details, (ProfiledExternalCall)call);
            }
            else if (call is ProfiledExceptionCall)
            {
                return ConvertExceptionCallToMessage(details, (ProfiledExceptionCall)call);
            }
            else if (call is ProfiledThreadCall)
            {
                return ConvertThreadCallToMessage(details, (ProfiledThreadCall)call);
            }
            else if (call is ProfiledMethodCall)
            {
                return ConvertMethodCallToMessage(details, (ProfiledMethodCall)call, methodLookup[((ProfiledMethodCall)call).FunctionId]);
            }
            return null;
        }

        [Elrolix310Attributes.DoNotProfile]
        private static TraceQueryMessage BuildQueryMessage(ProfiledQueryInfo query)
        {
            return new TraceQueryMessage()
            {
                Id = query.QueryId,
                Provider = query.Provider,
                Host = query.Host,
                CommandText = query.CommandText,
                WildcardedCommandText = query.WildcardedCommandText
            };
        }

        [Elrolix310Attributes.DoNotProfile]
        private static TraceExternalApiMessage BuildExternalCallMessage(ProfiledExternalCallInfo externalCall)
        {
            return new TraceExternalApiMessage()
                       {
                           Id = externalCall.CallId,
                           Uri = externalCall.Url
                       };
        }

        [Elrolix310Attributes.DoNotProfile]
        private static TraceExceptionMessage BuildExceptionMessage(ProfiledExceptionDetails ex)
        {
            return new TraceExceptionMessage()
                       {
                           Id = ex.ExceptionId,
                           ClassName = ex.ClassName
                       };
        }

        [Elrolix310Attributes.DoNotProfile]
        private static TraceCallMessage ConvertMethodCallToMessage(ITraceDetails details, ProfiledMethodCall call, ProfiledMethodInfo associatedMethod)
        {
            var result = new TraceCallMessage
            {
                Id = call.Id,
                Type = MethodCallSourceToCallType(call.Source),
                ClassName = ParseClassName(associatedMethod.ClassName),
                MethodName = associatedMethod.MethodName,
                InstanceId = call.InstanceId,
                ErrorCount = call.ErrorCount,
                Offset = TimeUtils.DifferenceInMicroseconds(call.Timestamp, details.EntryPoint.Timestamp, details.Frequency),
                TimeInMicroseconds = TimeUtils.ConvertToMicroseconds(call.Duration, details.Frequency),
                ProcessingTimeInMicroseconds = TimeUtils.ConvertToMicroseconds(call.ProcessingDuration, details.Frequency),
                MinTimeInMicroseconds = TimeUtils.ConvertToMicroseconds(call.MinDuration, details.Frequency),
                MaxTimeInMicroseconds = TimeUtils.ConvertToMicroseconds(call.MaxDuration, details.Frequency),
                InstanceCount = call.InstanceCount,
                ReturnValue = call.ReturnValue != null ? BuildVariableMessage(call.ReturnValue) : null
            };
            if (call.Arguments != null && call.Arguments.Count > 0)
            {
                // Arguments are converted in their original order; a null argument gives a null
                // entry.
                foreach (var arg in call.Arguments)
                {
                    result.Arguments.Add(BuildVariableMessage(arg));
                }
            }
            return result;
        }

        [Elrolix310Attributes.DoNotProfile]
        internal static string ParseClassName(string className)
        {
            if (string.IsNullOrEmpty(className))
            {
                return string.Empty;
            }
            
            // Does the classname look like %%something%%?
            if (className.Length > 2 && className[0] == '%' && className[className.Length-1] == '%')
            {
                return string.Empty;
            }
            return className;
        }

        [Elrolix310Attributes.DoNotProfile]
        private static TraceCallMessage ConvertQueryCallToMessage(ITraceDetails details, ProfiledQueryCall call)
        {
            var query = details.Queries.SingleOrDefault(q => q.QueryId == call.QueryId);
            // The display name prefers the wildcarded text, falls back to the raw command text,
            // and is empty when the query is unknown; for example a WildcardedCommandText of null
            // with CommandText "select 1" shows "select 1".
            return new TraceQueryCallMessage
            {
                Id = call.Id,
                QueryId = call.QueryId,
                CommandText = query?.CommandText,
                MethodName = query != null ? (query.WildcardedCommandText ?? query.CommandText) : string.Empty,
                Host = query?.Host,
                Database = query?.Database,
                Offset = TimeUtils.DifferenceInMicroseconds(call.Timestamp, details.EntryPoint.Timestamp, details.Frequency),
                TimeInMicroseconds = TimeUtils.ConvertToMicroseconds(call.Duration, details.Frequency)
            };
        }

        [Elrolix310Attributes.DoNotProfile]
        private static TraceCallMessage ConvertExternalCallToMessage(ITraceDetails details, ProfiledExternalCall call)
        {
            return new TraceExternalApiCallMessage
            {
                Id = call.Id,
                CallId = call.CallId,
                Offset = TimeUtils.DifferenceInMicroseconds(call.Timestamp, details.EntryPoint.Timestamp, details.Frequency),
                TimeInMicroseconds = TimeUtils.ConvertToMicroseconds(call.Duration, details.Frequency)
            };
        }
        
        [Elrolix310Attributes.DoNotProfile]
        private static TraceCallMessage ConvertExceptionCallToMessage(ITraceDetails details, ProfiledExceptionCall call)
        {
            return new TraceExceptionCallMessage
            {
                Id = call.Id,
                ExceptionId = call.ExceptionId,
                CorrelationId = call.CorrelationId,
                Offset = TimeUtils.DifferenceInMicroseconds(call.Timestamp, details.EntryPoint.Timestamp, details.Frequency),
                TimeInMicroseconds = TimeUtils.ConvertToMicroseconds(call.Duration, details.Frequency)
            };
        }
        
        [Elrolix310Attributes.DoNotProfile]
        private static TraceCallMessage ConvertThreadCallToMessage(ITraceDetails details, ProfiledThreadCall call)
        {
            // The label names the thread, for example ThreadId 7 gives "Callback to #7"; the
            // reverse conversion reads only the id and sequence number.
            return new TraceThreadCallMessage
            {
                Id = call.Id,
                ThreadId = call.ThreadId,
                SequenceNo = call.SequenceNo,
                MethodName = string.Format("Callback to #{0}", call.ThreadId),
                Offset = TimeUtils.DifferenceInMicroseconds(call.Timestamp, details.EntryPoint.Timestamp, details.Frequency),
                TimeInMicroseconds = TimeUtils.ConvertToMicroseconds(call.Duration, details.Frequency)
            };
        }
        
        [Elrolix310Attributes.DoNotProfile]
        private static TraceCallType MethodCallSourceToCallType(MethodCallSource source)
        {
            switch (source)
            {
                case MethodCallSource.KnownLibrary:
                    return TraceCallType.KnownLibrary;
                case MethodCallSource.WaitForSyncronization:
                    return TraceCallType.WaitForSyncronization;
                case MethodCallSource.WaitForUserInput:
                    return TraceCallType.WaitForUserInput;
                case MethodCallSource.System:
                    return TraceCallType.System;
                default:
                    return TraceCallType.Method;
            }
        }

        [Elrolix310Attributes.DoNotProfile]
        private static MethodCallSource CallTypeToMethodCallSource(TraceCallType callType)
        {
            switch (callType)
            {
                case TraceCallType.KnownLibrary:
                    return MethodCallSource.KnownLibrary;
                case TraceCallType.WaitForSyncronization:
                    return MethodCallSource.WaitForSyncronization;
                case TraceCallType.WaitForUserInput:
                    return MethodCallSource.WaitForUserInput;
                case TraceCallType.System:
                    return MethodCallSource.System;
                default:
                    return MethodCallSource.UserCode;
            }
        }

        [Elrolix310Attributes.DoNotProfile]
        private static TraceVariableMessage BuildVariableMessage(VariableInfo arg)
        {
            TraceVariableMessage result = null;
            if (arg == null)
                return null;            
            switch (arg.Type)
            {
                // Arrays are sent with name and type only; their values are not copied.
                case VariableType.VT_ARRAY:
                    result = new NamedVariableMessage<List<object>>() { Name = arg.Name, Type = arg.Type };
                    break;
                case VariableType.VT_BOOLEAN:
                    result = new NamedVariableMessage<bool>() { Name = arg.Name, Type = arg.Type, Value = (bool)arg.Values.First() };
                    break;
                case VariableType.VT_BYTE:
                    result = new NamedVariableMessage<byte>() { Name = arg.Name, Type = arg.Type, Value = (byte)arg.Values.First() };
                    break;
                case VariableType.VT_DOUBLE:
                    result = new NamedVariableMessage<double>() { Name = arg.Name, Type = arg.Type, Value = (double)arg.Values.First() };
                    break;
                case VariableType.VT_EMPTYSTRING:
                    result = new NamedVariableMessage<string>() { Name = arg.Name, Type = arg.Type, Value = string.Empty };
                    break;
                case VariableType.VT_FLOAT:
                    result = new NamedVariableMessage<float>() { Name = arg.Name, Type = arg.Type, Value = (float)arg.Values.First() };
                    break;
                case VariableType.VT_INT32:
                    result = new NamedVariableMessage<int>() { Name = arg.Name, Type = arg.Type, Value = (int)arg.Values.First() };
                    break;
                case VariableType.VT_LONG:
                    result = new NamedVariableMessage<long>() { Name = arg.Name, Type = arg.Type, Value = (long)arg.Values.First() };
                    break;
                case VariableType.VT_NULLOBJECT:
                    result = new NamedVariableMessage<object>() { Name = arg.Name, Type = arg.Type, Value = null };
                    break;
                case VariableType.VT_NULLSTRING:
                    result = new NamedVariableMessage<string>() { Name = arg.Name, Type = arg.Type, Value = null };
                    break;
                case VariableType.VT_OBJECT:
                    // Objects are converted recursively, one entry per member, and null members
                    // are skipped, so a member list may be shorter than Values.
                    var value = new NamedVariableMessage<List<TraceVariableMessage>>() { Name = arg.Name, Type = arg.Type };
                    value.Value = new List<TraceVariableMessage>();
                    foreach (VariableInfo obj in arg.Values)
                    {
                        if (obj != null)
                            value.Value.Add(BuildVariableMessage(obj));
                    }
                    result = value;
                    break;
                case VariableType.VT_SHORT:
                    result = new NamedVariableMessage<short>() { Name = arg.Name, Type = arg.Type, Value = (short)arg.Values.First() };
                    break;
                case VariableType.VT_STRING:
                    result = new NamedVariableMessage<string>() { Name = arg.Name, Type = arg.Type, Value = (string)arg.Values.First() };
                    break;
                // Structs, like arrays, carry only name and type.
                case VariableType.VT_STRUCT:
                    result = new NamedVariableMessage() { Name = arg.Name, Type = arg.Type };
                    break;
                case VariableType.VT_UNSIGNED_INT32:
                    result = new NamedVariableMessage<uint>() { Name = arg.Name, Type = arg.Type, Value = (uint)arg.Values.First() };
                    break;
                case VariableType.VT_UNSIGNED_LONG:
                    result = new NamedVariableMessage<ulong>() { Name = arg.Name, Type = arg.Type, Value = (ulong)arg.Values.First() };
                    break;
                case VariableType.VT_UNSIGNED_SHORT:
                    result = new NamedVariableMessage<ushort>() { Name = arg.Name, Type = arg.Type, Value = (ushort)arg.Values.First() };
                    break;
                // A void with no name, such as a void return value, gets the plain base message; a
                // named one keeps its name.
                case VariableType.VT_VOID:
                    if (string.IsNullOrEmpty(arg.Name))
                    {
                        result = new TraceVariableMessage() { Type = arg.Type };
                    }
                    else
                    {
                        result = new NamedVariableMessage() { Name = arg.Name, Type = arg.Type };
                    }
                    break;
            }
            // Any variable type not listed above yields null.
            return result;
        }

        /// <summary>
        /// Holds the metadata lists collected while rebuilding a trace; the constructor creates all
        /// four lists empty, so callers can add to them without null checks.
        /// </summary>
        private class TraceMetadataHolder
        {
            public TraceMetadataHolder()
            {
                MethodInfos = new List<ProfiledMethodInfo>();
                QueryInfos = new List<ProfiledQueryInfo>();
                ExternalCallInfos = new List<ProfiledExternalCallInfo>();
                Exceptions = new List<ProfiledExceptionDetails>();
            }
            public List<ProfiledMethodInfo> MethodInfos { get; private set; }
            public List<ProfiledQueryInfo> QueryInfos { get; private set; }
            public List<ProfiledExternalCallInfo> ExternalCallInfos { get; private set; }
            public List<ProfiledExceptionDetails> Exceptions { get; private set; }
        }
    }
}
