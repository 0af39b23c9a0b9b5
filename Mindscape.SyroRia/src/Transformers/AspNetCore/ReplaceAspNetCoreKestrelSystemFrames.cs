/*
 * Performs the same entry-point relabelling as the IIS variant, using the Kestrel scoping method
 * name. It is triggered by the Kestrel system-frame class or the runtime entry-point class, for
 * any method.
 */
namespace Mindscape.SyroRia.Transformers.AspNetCore
{
    using Base;
    using Mindscape.Elrolix.APM.Messages.Binary;
    using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
    using Transformers;

    public class ReplaceAspNetCoreKestrelSystemFrames : AspNetCoreBase, ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            return method.MethodInfo.ClassName == AspNetCoreKestrelSystemFrameClassName 
                   || method.MethodInfo.ClassName == AspNetCoreRuntimeEntryPointClassName;
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            var entrypointInfo = context.Trace.FindMethodInfo(context.Trace.EntryPoint.FunctionId);

            // An entry point already mapped to the scoping class ends the work here, which keeps a
            // second matching frame from adding another info.
            if(entrypointInfo != null && entrypointInfo.ClassName == AspNetRequestScopingClassName)
            {
                return;
            }

            var replacement = new ProfiledMethodInfo
            {
                ClassName = AspNetRequestScopingClassName,
                MethodName = AspNetCoreKestrelScopingMethodName,
            };

            context.Trace.Add(replacement);

            // Either way, exactly one call is relabelled: the entry point when the matched call is
            // elsewhere, otherwise the matched call, which is then the entry point.
            if (context.Trace.EntryPoint != method.Call)
            {
                context.Trace.EntryPoint.FunctionId = replacement.FunctionId;
                context.Trace.EntryPoint.Source = MethodCallSource.AppDomain;
                return;
            }

            method.Call.FunctionId = replacement.FunctionId;
            method.Call.Source = MethodCallSource.AppDomain;
        }
    }
}
