/*
 * Sets the trace path from the return value of one of two path getters. The return value must hold
 * exactly one entry; otherwise Path keeps its earlier value.
 */
namespace Mindscape.SyroRia.Transformers.AspNetCore.HttpDetails
{
    using Mindscape.Elrolix.APM.Messages.Binary;
    using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

    public class HttpPathTransformer : IHttpDetailsTransformer
    {
        /// <summary>
        /// GetOriginalPath counts only on the IIS HttpContext class. The
        /// IHttpRequestFeature.get_Path name matches on any class, because the interface name is
        /// part of the method name.
        /// </summary>
        public bool Handles(ProfiledMethodInfo methodInfo)
        {
            return (methodInfo.ClassName == WellKnownHttpRelatedNames.IISHttpContextClassName && 
                    methodInfo.MethodName == WellKnownHttpRelatedNames.IISHttpContextGetOriginalPathMethodName)
                   || methodInfo.MethodName == WellKnownHttpRelatedNames.HttpFeatureGetPathMethodName;
        }

        public void UpdateDetails(HttpTraceDetails details, MethodPair method)
        {
            if (!Handles(method.MethodInfo))
            {
                return;
            }

            if (method.Call.ReturnValue is not null && method.Call.ReturnValue.Values.Count == 1)
            {
                details.Path = (string) method.Call.ReturnValue.Values[0];
            }
        }
    }
}
