using Mindscape.SyroRia.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Correlation
{
  /// <summary>
  /// Marks the trace that runs a web request's entry point as the primary thread of the request;
  /// the traces of the other threads are joined to it.
  /// </summary>
  public class DeterminePrimaryRequestThread : AspNetCoreBase, ITraceTransformer
  {
    public bool Handles(MethodPair method)
    {
      return method.MethodInfo.ClassName == AspNetCoreRuntimeEntryPointClassName
        || method.MethodInfo.ClassName == AspNetCoreIISEntryPointClassName
        || method.MethodInfo.ClassName == AspNetMethodNames.AspNetSystemFrameClassName;
    }

    public void Transform(MethodPair method, TransformerContext context)
    {
      context.Trace.IsPrimaryThread = true;
    }
  }
}
