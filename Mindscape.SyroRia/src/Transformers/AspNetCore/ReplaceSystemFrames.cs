/*
 * Rewrites trace calls on the Kestrel system frame or the runtime entry point class into one
 * request-scoping method marked as client ingress. Handles matches on the call's class name.
 * Transform adds a replacement method info to the trace and points the call's FunctionId at it. If
 * the call is not already the entry point, it is forced to become one. The old entry point's
 * children are then moved under it, and the old entry point is removed.
 */
using Mindscape.SyroRia.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.AspNetCore
{
    public class ReplaceSystemFrames : AspNetCoreBase, ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            return method != null &&
                   method.MethodInfo != null &&
                   (method.MethodInfo.ClassName == AspNetCoreKestrelSystemFrameClassName ||
                    method.MethodInfo.ClassName == AspNetCoreRuntimeEntryPointClassName);
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            var replacementMethodInfo = new ProfiledMethodInfo
            {
                ClassName = AspNetRequestScopingClassName,
                MethodName = AspNetCoreKestrelScopingMethodName,
            };
            context.Trace.Add(replacementMethodInfo);
            method.Call.FunctionId = replacementMethodInfo.FunctionId;
            method.Call.Source = MethodCallSource.ClientIngress;
            if (context.Trace.EntryPoint != method.Call)
            {
                var oldEntryPoint = context.Trace.EntryPoint;
                context.Trace.SetEntryPoint(method.Call.Id, force: true);
                // The children are collected by the old entry point's id before it is removed, so
                // they can still be found.
                var potentialEntryPointDescendants = context.GetAllByParentId(oldEntryPoint.Id);
                if (potentialEntryPointDescendants != null)
                {
                    foreach (var potentialEntryPointDescendant in potentialEntryPointDescendants)
                    {
                        // The matched call may itself be a child of the old entry point, and
                        // skipping it keeps it from becoming its own parent.
                        if (potentialEntryPointDescendant.Id != method.Call.Id)
                        {
                            potentialEntryPointDescendant.ParentId = method.Call.Id;
                        }
                    }
                }
                // Say E has children A (the matched call) and B: A becomes the entry point, B is
                // moved under A, and E is removed once no call points at it.
                context.Trace.Remove(oldEntryPoint);
            }
        }
    }
}
