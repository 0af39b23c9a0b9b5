/*
 * When the IIS entry-point call is seen, relabels a call as the ASP.NET request-scoping method. It
 * adds a new method info to the trace and points a call's FunctionId at it, with source AppDomain.
 */
namespace Mindscape.SyroRia.Transformers.AspNetCore
{
    using Base;
    using Mindscape.Elrolix.APM.Messages.Binary;
    using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
    using Transformers;

    public class ReplaceAspNetCoreIISSystemFrames : AspNetCoreBase, ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            return method.MethodInfo.ClassName == AspNetCoreIISEntryPointClassName &&
                   method.MethodInfo.MethodName == AspNetCoreIISEntryPointMethodName;
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            var entrypointInfo = context.Trace.FindMethodInfo(context.Trace.EntryPoint.FunctionId);

            // Once the entry point already maps to the scoping class, nothing more is added, so
            // repeated matches don't stack replacement infos.
            if (entrypointInfo is not null && entrypointInfo.ClassName == AspNetRequestScopingClassName)
            {
                return;
            }
            
            var replacement = new ProfiledMethodInfo
            {
                ClassName = AspNetRequestScopingClassName,
                MethodName = AspNetCoreIISScopingMethodName,
            };

            context.Trace.Add(replacement);

            // replacement.FunctionId is read only after Add, because the initializer leaves it
            // unset. When the matched call isn't the entry point, the entry point itself is
            // relabelled instead of the matched call.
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
