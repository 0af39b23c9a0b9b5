/*
 * Treats a top-level ThreadPoolWorkQueue Dispatch call, one with no parent, as a thread entry,
 * with the Dispatch call as root.
 */
using Mindscape.SyroRia.Utils;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Correlation.ThreadEntry
{
  public class ThreadPoolWorkQueueDispatchEntryCorrelation : ThreadEntryBase
  {
    public override bool Handles(MethodPair method)
    {
      if (method.Call.ParentId == 0 && method.MethodInfo.ClassName == ThreadPoolWorkQueueClassName
        && method.MethodInfo.MethodName == DispatchMethodName)
      {
        return true;
      }

      return false;
    }

    public override void Transform(MethodPair method, TransformerContext context)
    {
      var children = context.GetByParentId(method.Call.Id);

      if (children == null || children.Count == 0)
        return;

      // Only the first child is inspected. An ExecutionContext Run or RunInternal child is
      // correlated from its two arguments.
      if (children[0].MethodInfo.ClassName == ExecutionContextClassName)
      {
        if (children[0].MethodInfo.MethodName == RunMethodName || children[0].MethodInfo.MethodName == RunInternalMethodName)
          CorrelateByRunInternal(children[0], context, method.Call);
      }

      // A Task ExecuteEntry child is followed down to the ExecutionContext call beneath it. The
      // two checks need different class names, so at most one applies.
      if (children[0].MethodInfo.ClassName == TaskClassName && children[0].MethodInfo.MethodName == ExecuteEntryMethodName)
      {
        CorrelateByExecuteEntry(children[0], context, method.Call);
      }
    }
  }
}
