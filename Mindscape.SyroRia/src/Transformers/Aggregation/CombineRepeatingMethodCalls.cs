/*
 * Collapses runs of consecutive, childless calls to the same function beneath the trace's entry
 * point into a single call. Starting from the entry point, each level of children is sorted by
 * timestamp and walked in order. A child with its own children is recursed into. A leaf whose
 * FunctionId matches the next sibling absorbs that sibling through Add, and the sibling is then
 * removed from the trace.
 */
namespace Mindscape.SyroRia.Transformers.Aggregation
{
    using global::System.Linq;
    using global::System.Collections.Generic;
    using Mindscape.Elrolix.APM.Messages.Binary;
    using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

    public class CombineRepeatingMethodCalls : ITraceTransformer
    {
        /// <summary>
        /// Matches any root call (parent id zero), but Transform acts only when that call is the
        /// trace's entry point.
        /// </summary>
        public bool Handles(MethodPair method)
        {
            return method.Call.ParentId == 0;
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            if (context.Trace.EntryPoint != method.Call)
            {
                return;
            }

            var children = context.Trace.GetChildrenByParentId(method.Call.Id);

            if ((children is not null) && (children.Count > 1))
            {
                children = children.OrderBy(x => x.Timestamp).ToList();
                ProcessChildren(children, context);
            }
        }

        private void ProcessChildren(List<ProfiledCall> children, TransformerContext context)
        {
            ProfiledCall currentChild = null;
            
            // currentChild anchors a run and stays set while merges succeed, so one call absorbs
            // every following duplicate. For example, with siblings A, A, A, B, the first A
            // absorbs the second and third; then B becomes the new anchor and, being last, ends
            // the loop.
            for (var i = 0; i < children.Count ; i++)
            {
                if (currentChild is null)
                {
                    currentChild = children[i];
                }

                var grandChildren = context.Trace.GetChildrenByParentId(currentChild.Id);
                if (grandChildren is not null && grandChildren.Count > 0)
                {
                    grandChildren = grandChildren.OrderBy(x => x.Timestamp).ToList();
                    ProcessChildren(grandChildren, context);
                    currentChild = null;
                    continue;
                }
                
                if (i == children.Count - 1)
                {
                    //Nothing else to do
                    return;
                }
                
                var nextChild = children[i+1];

                if (currentChild is ProfiledMethodCall currentMethodCall &&
                    nextChild is ProfiledMethodCall nextMethodCall &&
                    currentMethodCall.FunctionId == nextMethodCall.FunctionId && 
                    context.GetByParentId(nextChild.Id) is null)
                {
                    // Combine the method calls
                    currentMethodCall.Add(nextMethodCall);
                    context.Trace.Remove(nextMethodCall);
                }
                else
                {
                    currentChild = null;
                }
            }
        }
    }
}
