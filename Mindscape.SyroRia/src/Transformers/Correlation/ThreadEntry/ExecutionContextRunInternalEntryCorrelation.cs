using Mindscape.SyroRia.Utils;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Correlation.ThreadEntry
{
  /// <summary>
  /// This thread entry point handler is for situations where the ExecutionContext.RunInternal
  /// thread entry point method call is invoked on a thread that hasn't been got off the ground
  /// explicitly in an observable way by the user. In these cases, the call isn't linked to a 
  /// preceding caller.
  /// 
  /// This handler isn't applicable in cases where the ExecutionContext.RunInternal method is 
  /// invoked by some other constructor or thread entry point like ThreadHelper.ThreadStart or 
  /// ExecutionContext.Run.
  /// </summary>
  public class ExecutionContextRunInternalEntryCorrelation : ThreadEntryBase
  {
    /// <summary>
    /// Only top-level calls qualify, so RunInternal reached through another entry point is handled
    /// by that entry's correlator instead.
    /// </summary>
    public override bool Handles(MethodPair method)
    {
      if (method.Call.ParentId == 0 && method.MethodInfo.ClassName == ExecutionContextClassName)
      {
        if (method.MethodInfo.MethodName == RunMethodName || method.MethodInfo.MethodName == RunInternalMethodName)
          return true;
      }

      return false;
    }

    public override void Transform(MethodPair method, TransformerContext context)
    {
      // The method's own call serves as the root of the entry point.
      CorrelateByRunInternal(method, context, method.Call);
    }
  }
}
