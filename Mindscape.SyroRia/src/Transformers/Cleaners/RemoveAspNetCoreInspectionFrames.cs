/*
 * Removes Kestrel and IIS server internals, the hosting application and HostString frames from
 * ASP.NET Core traces, using the prefixes and names in AspNetCoreBase.
 */
using Mindscape.SyroRia.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Cleaners
{ 
    public class RemoveAspNetCoreInspectionFrames : AspNetCoreBase, ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            // Null pairs and pairs without method info are not handled. The namespace constants
            // are matched as prefixes and the two class constants exactly.
            return (method != null
                    && method.MethodInfo != null
                    && (method.MethodInfo.ClassName.StartsWith(AspNetCoreVer1KestrelHttpNamespace) 
                        || method.MethodInfo.ClassName.StartsWith(AspNetCoreVer2KestrelHttpNamespace)
                        || method.MethodInfo.ClassName.StartsWith(AspNetCoreKestrelInfrastructureNamespace)
                        || method.MethodInfo.ClassName.StartsWith(AspNetCoreIISNamespace)
                        || method.MethodInfo.ClassName == AspNetCoreRuntimeEntryPointClassName
                        || method.MethodInfo.ClassName == AspNetCoreHostStringClassName));
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            context.Trace.Remove(method.Call);
        }
    }
}
