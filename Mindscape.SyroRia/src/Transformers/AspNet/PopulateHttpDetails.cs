/*
 * Fills in the URL and HTTP verb of an HTTP trace, but only when the handled call is the trace's
 * entry point. It does this by scanning every frame in the context. The URL and verb come from the
 * return value of the IIS7 CreateWorkerRequest call, and a URL can also come from the single
 * argument of the IIS6 GetRawUrlHelper call. The scan stops once both a URL and a verb have been
 * found.
 */
using System;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.AspNet
{
    /// <summary>
    /// Populates the HTTP details for the outer most calls to ASP.NET
    /// </summary>
    public class PopulateHttpDetails : ITraceTransformer
    {
        /// <summary>
        /// Determines if the specific call is applicable to this transformer.
        /// </summary>
        public bool Handles(MethodPair method)
        {
            return method.MethodInfo.ClassName == "System.Web.Hosting.PipelineRuntime" &&
                   method.MethodInfo.MethodName == "ProcessRequestNotification";
        }

        /// <summary>
        /// Modifies method call details to add HTTP URL and status code information.
        /// </summary>
        public void Transform(MethodPair method, TransformerContext context)
        {
            // Nested calls to the same pipeline method are ignored, so only the outermost request
            // is used.
            if (method.Call != context.Trace.EntryPoint)
            {
                return;
            }

            // Traces that are not HttpTraceDetails are left unchanged.
            var http = context.Trace as HttpTraceDetails;
            if (http == null)
            {
                return;
            }

            bool foundUrl = false, foundVerb = false;
            foreach (var frame in context.GetAll())
            {
                // Get the URL and verb from IIS7
                if (frame.MethodInfo.ClassName == "System.Web.Hosting.IIS7WorkerRequest" &&
                    frame.MethodInfo.MethodName == "CreateWorkerRequest" &&
                    frame.Call.ReturnValue != null)
                {
                    // The first VariableInfo named RawUrl in the return value is used, and only
                    // its first value is read.
                    var rawUrl = frame.Call.ReturnValue.Values.OfType<VariableInfo>().FirstOrDefault(v => v.Name == "RawUrl");
                    if (rawUrl != null && rawUrl.Values.Count > 0)
                    {
                        try
                        {
                            http.Url = new Uri(rawUrl.Values[0].ToString()).GetLeftPart(UriPartial.Path);
                        }
                        catch (UriFormatException)
                        {
                            http.Url = rawUrl.Values[0].ToString();
                        }

                        foundUrl = true;
                    }

                    var verb = frame.Call.ReturnValue.Values.OfType<VariableInfo>().FirstOrDefault(v => v.Name == "Verb");
                    if (verb != null && verb.Values.Count > 0)
                    {
                        http.Verb = verb.Values[0].ToString();
                        foundVerb = true;
                    }
                }

                // Get the URL from IIS6
                if (frame.MethodInfo.ClassName == "System.Web.HttpWorkerRequest" &&
                    frame.MethodInfo.MethodName == "GetRawUrlHelper" &&
                    frame.Call.Arguments != null &&
                    frame.Call.Arguments.Count == 1 &&
                    frame.Call.Arguments[0].Values.Count == 1 &&
                    string.IsNullOrEmpty(http.Url))
                {
                    // This only runs while Url is still empty, so it will not replace a URL
                    // already set. An IIS7 frame that is scanned later still overwrites this
                    // value.
                    var url = frame.Call.Arguments[0].Values[0].ToString();

                    try
                    {
                        http.Url = new Uri(url).GetLeftPart(UriPartial.Path);
                    }
                    catch (UriFormatException)
                    {
                        http.Url = url;
                    }

                    foundUrl = true;
                }

                // The IIS6 branch never sets foundVerb, so without an IIS7 verb the loop goes
                // through every frame.
                if (foundUrl && foundVerb)
                {
                    break;
                }
            }
        }
    }
}
