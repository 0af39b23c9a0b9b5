/*
 * Replaces a profiled HTTP request response call with an external call record. It pairs the
 * response call with the creator call whose return value equals the response call's instance id,
 * and takes the URL from that creator's first argument. It adds a ProfiledExternalCallInfo and a
 * ProfiledExternalCall with the response call's parent and timing, then removes the response call.
 */
using System.Linq;
using Mindscape.SyroRia.Transformers.Base;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Services
{
    public class ExtractHttpExternalCalls : HttpExternalCallBase, ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            return (!method.Call.Removed && method.MethodInfo.ClassName == HttpRequestClassName &&
                    method.MethodInfo.MethodName == HttpRequestResponseMethodName);
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            // An instance id of 0 has nothing to match a creator's return value against.
            if (method.Call.InstanceId == 0)
            {
                return;
            }

            var requestCreators = context.GetByClassName(HttpRequestCreatorClassName);
            if (requestCreators == null)
            {
                return;
            }

            // The creator's return value may be recorded as a 32-bit or a 64-bit integer and must
            // equal the response call's InstanceId. Context lists are in timestamp then id order,
            // so LastOrDefault picks the latest matching creator that started no later than the
            // response call.
            var requestCreator = requestCreators.LastOrDefault(c => c.MethodInfo.MethodName == HttpRequestCreatorMethodName &&
                                                                    !c.Call.Removed &&
                                                                    c.Call.ReturnValue != null &&
                                                                    c.Call.Timestamp <=
                                                                    method.Call.Timestamp &&
                                                                    ((c.Call.ReturnValue.Type == VariableType.VT_INT32 &&
                                                                      c.Call.ReturnValue.Values.OfType<int>().First() ==
                                                                      (long)method.Call.InstanceId) ||
                                                                     ((c.Call.ReturnValue.Type == VariableType.VT_LONG &&
                                                                       c.Call.ReturnValue.Values.OfType<long>().First() ==
                                                                       (long)method.Call.InstanceId))));
            if (requestCreator == null)
            {
                return;
            }

            // The URL is the first value of the first VariableInfo in the creator's first
            // argument, turned into text with ToString.
            var urlArgument =
                requestCreator.Call.Arguments.First().Values.OfType<VariableInfo>().First();

            var callDetails = new ProfiledExternalCallInfo
            {
                Url = urlArgument.Values.First().ToString()
            };
                
            context.Trace.Add(callDetails);
                
            // Takes the response call's parent and timing so the external call occupies the
            // removed call's place in the tree.
            var externalCall = new ProfiledExternalCall
            {
                CallId = callDetails.CallId,
                ParentId = method.Call.ParentId,
                Timestamp = method.Call.Timestamp,
                Duration = method.Call.Duration
            };
                
            context.Trace.Add(externalCall);
            context.Trace.Remove(method.Call);
        }
    }
}
