/*
 * Joins the root-level frames under the first one when a tail call appears at the root, making
 * that first frame the trace's single entry point.
 */
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Cleaners
{
    public class ReparentEntryPointTailCalls : ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            return method.Call.IsTail && method.Call.ParentId == 0;
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            // Example: roots with durations 10, 5 and 7 leave the first root with 22 and the other
            // two as its children, and the trace duration becomes 22.
            var all = context.GetByParentId(0);

            // With one root or none there is nothing to join.
            if (all == null || all.Count <= 1)
            {
                return;
            }

            var parent = all[0];

            for (int i = 1; i < all.Count; i++)
            {
                var curr = all[i];

                curr.Call.ParentId = parent.Call.Id;
                parent.Call.Duration += curr.Call.Duration;
            }

            parent.Call.IsTail = false;

            context.Trace.SetEntryPoint(parent.Call.Id, true);
            context.Trace.Duration = parent.Call.Duration;
        }
    }
}
