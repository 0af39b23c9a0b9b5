/*
 * Removes every call whose class is the HTTP request creator or the request class named by the
 * inherited constants; Transform applies no further condition.
 */
using System.Collections.Generic;
using Mindscape.SyroRia.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Cleaners
{
    public class CleanHttpExternalCalls : HttpExternalCallBase, ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            return method.MethodInfo.ClassName == HttpRequestCreatorClassName ||
                   method.MethodInfo.ClassName == HttpRequestClassName;
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            context.Trace.Remove(method.Call);
        }
    }
}
