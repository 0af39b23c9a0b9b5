/*
 * Sets the trace verb from the return value of IHttpRequestFeature.get_Method, matched by its
 * explicit-interface method name alone, whatever the class.
 */
namespace Mindscape.SyroRia.Transformers.AspNetCore.HttpDetails
{
    using Mindscape.Elrolix.APM.Messages.Binary;
    using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

    public class HttpMethodTransformer : IHttpDetailsTransformer
    {
        public bool Handles(ProfiledMethodInfo methodInfo)
        {
            return methodInfo.MethodName == WellKnownHttpRelatedNames.HttpFeatureGetMethodMethodName;
        }

        public void UpdateDetails(HttpTraceDetails details, MethodPair method)
        {
            if (!Handles(method.MethodInfo))
            {
                return;
            }

            // Handles is rechecked here, so pairs for other methods are ignored. With no return
            // value, or with more than one, Verb keeps its earlier value.
            if (method.Call.ReturnValue is null || method.Call.ReturnValue.Values.Count != 1)
            {
                return;
            }

            details.Verb = (string) method.Call.ReturnValue.Values[0];
        }
    }
}
