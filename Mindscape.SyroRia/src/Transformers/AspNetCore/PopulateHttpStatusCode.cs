/*
 * Copies the single argument of Kestrel's StatusCanHaveBody call onto the status code of the
 * bundle's primary HTTP trace.
 */
namespace Mindscape.SyroRia.Transformers.AspNetCore
{
    using Base;
    using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
    using Transformers;

    public class PopulateHttpStatusCode : AspNetCoreBase, ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            return (method.MethodInfo.ClassName.StartsWith(AspNetCoreVer1KestrelHttpNamespace) 
                    || method.MethodInfo.ClassName.StartsWith(AspNetCoreVer2KestrelHttpNamespace))
                   && method.MethodInfo.MethodName == "StatusCanHaveBody";
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            // Exactly one argument holding exactly one value is required; anything else is
            // ignored.
            if (method.Call.Arguments == null || method.Call.Arguments.Count != 1 ||
                method.Call.Arguments[0].Values.Count != 1)
            {
                return;
            }

            // The target is the bundle's primary trace rather than context.Trace, and only when
            // that trace is HTTP. For example, StatusCanHaveBody(404) sets StatusCode to 404.
            if (context.ProcessingContext.Bundle.PrimaryTrace is not Mindscape.Elrolix.APM.Messages.Binary.HttpTraceDetails)
            {
                return;
            }

            var details = (Mindscape.Elrolix.APM.Messages.Binary.HttpTraceDetails)context.ProcessingContext.Bundle.PrimaryTrace;

            details.StatusCode = (int)method.Call.Arguments[0].Values[0];
        }
    }
}
