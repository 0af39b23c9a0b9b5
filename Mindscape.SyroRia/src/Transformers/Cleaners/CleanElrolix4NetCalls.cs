/*
 * Removes calls into the client library from a trace, but keeps a Send or SendInBackground that is
 * not nested in a call of the same name, relabelling it as a custom frame.
 */
using Mindscape.SyroRia.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Cleaners
{
    public class CleanElrolix4NetCalls : Elrolix4NetCallBase, ITraceTransformer
    {
        public void Transform(MethodPair method, TransformerContext context)
        {
            if (method.MethodInfo.MethodName == "Send" ||
                method.MethodInfo.MethodName == "SendInBackground")
            {
                // When the parent has the same method name, the call counts as an inner step and
                // falls through to removal below.
                var parentMethodPair = context.GetById(method.Call.ParentId);

                if (parentMethodPair == null ||
                    parentMethodPair.MethodInfo.MethodName != method.MethodInfo.MethodName)
                {
                    // Send/SendInBackground called outside of the client API, likely custom error message
                    method.Call.Source = MethodCallSource.Custom;
                    // Returning here keeps the call in the trace with its new source.
                    return;
                }
            }

            context.Trace.Remove(method.Call);
        }
    }
}
