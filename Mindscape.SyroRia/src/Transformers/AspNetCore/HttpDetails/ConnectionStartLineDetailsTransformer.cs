/*
 * Fills an HTTP trace's path and verb from the recorded arguments of Kestrel's OnStartLine on the
 * HTTP/1 or HTTP/2 connection class. UpdateDetails returns early when the call carries no
 * arguments. Otherwise it reads the path and the method independently, so either one can be set
 * without the other.
 */
namespace Mindscape.SyroRia.Transformers.AspNetCore.HttpDetails
{
    using global::System;
    using global::System.Linq;
    using Model;
    using Mindscape.Elrolix.APM.Messages.Binary;
    using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

    public class ConnectionStartLineDetailsTransformer : IHttpDetailsTransformer
    {
        public bool Handles(ProfiledMethodInfo methodInfo)
        {
            return IsHttpConnectionStartLine(methodInfo);
        }

        public void UpdateDetails(HttpTraceDetails details, MethodPair method)
        {
            if (method.Call.Arguments == null || method.Call.Arguments.Count == 0)
            {
                return;
            }

            UpdatePath(details, method.Call);
            UpdateMethod(details, method.Call);
        }

        private void UpdatePath(HttpTraceDetails details, ProfiledMethodCall call)
        {
            // SingleOrDefault throws if two arguments share this name. The path bytes are decoded
            // as UTF-8 and replace any earlier Path.
            var pathArgument = call.Arguments.SingleOrDefault(x =>
                x.Name == WellKnownHttpRelatedNames.HttpPathArgumentName);

            if (pathArgument is not null)
            {
                details.Path = global::System.Text.Encoding.UTF8.GetString(pathArgument.Values.AsByteArray());
            }
        }

        private void UpdateMethod(HttpTraceDetails details, ProfiledMethodCall call)
        {
            var methodArgument = call.Arguments.SingleOrDefault(x => x.Name == WellKnownHttpRelatedNames.HttpMethodArgumentName);

            if (methodArgument is not null && methodArgument.Values.Count > 0)
            {
                // The first value is cast to KestrelHttpMethod, and only numbers that enum defines
                // reach Verb, uppercased; a member named Post would become POST. An undefined
                // number leaves Verb unchanged.
                var method = (KestrelHttpMethod)methodArgument.Values[0];

                if (Enum.IsDefined(typeof(KestrelHttpMethod), method))
                {
                    details.Verb = method.ToString().ToUpperInvariant();
                }
            }
        }

        private bool IsHttpConnectionStartLine(ProfiledMethodInfo methodInfo)
        {
            return methodInfo.MethodName == WellKnownHttpRelatedNames.HttpConnectionStartLineMethodName &&
                   (methodInfo.ClassName == WellKnownHttpRelatedNames.KestrelHttp1ConnectionClassName || 
                    methodInfo.ClassName == WellKnownHttpRelatedNames.KestrelHttp2ConnectionClassName);
        }
    }
}
