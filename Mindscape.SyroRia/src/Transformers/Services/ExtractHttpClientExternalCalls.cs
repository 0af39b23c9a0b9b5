/*
 * Turns an HttpClient request into an external call record in the trace. Handles matches
 * HttpClient's request-message preparation method. Transform reads the URL from that call's first
 * argument and finds the nearest ancestor that is one of the listed HttpClient request methods. It
 * then replaces that ancestor with a ProfiledExternalCall carrying the ancestor's parent and
 * timing, plus a ProfiledExternalCallInfo holding the URL.
 */
using System;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Transformers.AspNetCore.HttpDetails;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using System.Collections.Generic;
using System.Linq;

namespace Mindscape.SyroRia.Transformers.Services
{
    public class ExtractHttpClientExternalCalls : ITraceTransformer
    {
        /// <summary>
        /// Uses the default string comparer, so method names must match exactly, case included.
        /// </summary>
        private static readonly HashSet<string> KnownHttpClientMethods = new HashSet<string>
        {
            "DeleteAsync",
            "GetAsync",
            "GetByteArrayAsync",
            "GetStreamAsync",
            "GetStringAsync",
            "PostAsync",
            "PutAsync",
            "SendAsync"
        };

        private readonly IAgentLogger _logger;

        public ExtractHttpClientExternalCalls(IAgentLogger logger)
        {
            _logger = logger;
        }

        public bool Handles(MethodPair method)
        {
            return method.MethodInfo.ClassName == WellKnownHttpRelatedNames.HttpClientClassName &&
                method.MethodInfo.MethodName == WellKnownHttpRelatedNames.HttpClientPrepareRequestMessageMethodName;
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            if (method.Call.Arguments == null || method.Call.Arguments.Count == 0 ||
                method.Call.Arguments[0].Values == null)
            {
                return;
            }

            // GetAncestors yields from the direct parent upward, so FirstOrDefault takes the
            // nearest matching ancestor.
            var parentMethod = context.GetAncestors(method).ToList().FirstOrDefault(x =>
                KnownHttpClientMethods.Contains(x.MethodInfo.MethodName) &&
                x.MethodInfo.ClassName == WellKnownHttpRelatedNames.HttpClientClassName);

            // Reached when preparation ran under no listed HttpClient method, for example one
            // missing from KnownHttpClientMethods.
            if (parentMethod == null)
            {
                _logger.Log(
                    "Unable to find a known method that starts HttpClient request. Review part of the trace for HttpClient call and update the known methods collection.");
                return;
            }
            
            var url = GetUriString(method.Call);

            // GetUriString returns null unless the first argument's first value is a VariableInfo
            // whose first value is a string; a null or empty URL adds nothing to the trace.
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            var callDetails = new ProfiledExternalCallInfo
            {
                Url = url
            };

            context.Trace.Add(callDetails);

            var externalCall = new ProfiledExternalCall
            {
                CallId = callDetails.CallId,
                ParentId = parentMethod.Call.ParentId,
                Timestamp = parentMethod.Call.Timestamp,
                Duration = parentMethod.Call.Duration
            };

            context.Trace.Add(externalCall);
            // The external call takes the ancestor's place, while the preparation call itself is
            // left in the trace.
            context.Trace.Remove(parentMethod.Call);
        }

        /// <summary>
        /// Only called after Transform has checked that Arguments[0] exists and its Values list is
        /// non-null.
        /// </summary>
        private string GetUriString(ProfiledMethodCall call)
        {
            if (call.Arguments[0].Values.Count == 0)
            {
                return null;
            }

            if (!(call.Arguments[0].Values[0] is VariableInfo variableInfo) || 
                variableInfo.Values == null ||
                variableInfo.Values.Count == 0)
            {
                return null;
            }

            if (!(variableInfo.Values[0] is string url))
            {
                return null;
            }

            return url;
        }
    }
}
