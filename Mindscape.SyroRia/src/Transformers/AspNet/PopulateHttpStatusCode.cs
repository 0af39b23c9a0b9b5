using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.AspNet
{
    /// <summary>
    /// Populates the HTTP details for the outer most calls to ASP.NET
    /// </summary>
    public class PopulateHttpStatusCode : ITraceTransformer
    {
        /// <summary>
        /// Determines if the specific call is applicable to this transformer.
        /// </summary>
        public bool Handles(MethodPair method)
        {
            return 
                method.MethodInfo.ClassName == "System.Web.HttpResponse" && 
                method.MethodInfo.MethodName == "set_StatusCode" ||

                method.MethodInfo.ClassName == "System.Web.HttpResponse" &&
                method.MethodInfo.MethodName == "SetStatusCode" ||

                method.MethodInfo.ClassName == "System.Web.HttpRuntime" &&
                method.MethodInfo.MethodName == "UpdatePerfCounters";
        }

        /// <summary>
        /// Modifies method call details to add HTTP URL and status code information.
        /// </summary>
        public void Transform(MethodPair method, TransformerContext context)
        {
            if (method.Call.Arguments == null)
            {
                return;
            }

            // Only a call with exactly one argument holding one value is used.
            if (method.Call.Arguments.Count != 1)
            {
                return;
            }

            if (method.Call.Arguments[0].Values.Count != 1)
            {
                return;
            }

            // The status code is written to the primary trace, so a child trace also updates the
            // request.
            var httpDetails = context.ProcessingContext.Bundle.PrimaryTrace as HttpTraceDetails;
            if (httpDetails != null)
            {
                // The cast requires the boxed value to be an int; any other type throws an
                // InvalidCastException.
                httpDetails.StatusCode = (int)method.Call.Arguments[0].Values[0];
            }
        }
    }
}
