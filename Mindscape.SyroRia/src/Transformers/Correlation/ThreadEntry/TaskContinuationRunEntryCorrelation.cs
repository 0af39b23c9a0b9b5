/*
 * Treats a StandardTaskContinuation Run call as a thread entry. Among the calls that share its
 * parent, it finds the Task ExecuteEntry call and correlates it, using the Run call as root.
 */
using Mindscape.SyroRia.Utils;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Correlation.ThreadEntry
{
  public class TaskContinuationRunEntryCorrelation : ThreadEntryBase
  {
    public override bool Handles(MethodPair method)
    {
      if (method.MethodInfo.ClassName == StandardTaskContinuationClassName
        && method.MethodInfo.MethodName == RunMethodName)
      {
        return true;
      }

      return false;
    }

    public override void Transform(MethodPair method, TransformerContext context)
    {
      var children = context.GetByParentId(method.Call.ParentId);

      // Fewer than two calls under that parent leave no room for both the Run call and an
      // ExecuteEntry call.
      if (children == null || children.Count < 2)
        return;

      foreach (var child in children)
      {
        if (child.MethodInfo.ClassName == TaskClassName && child.MethodInfo.MethodName == ExecuteEntryMethodName)
        {
          // we have the right method.
          CorrelateByExecuteEntry(child, context, method.Call);
          // Only the first matching ExecuteEntry sibling is correlated.
          return;
        }
      }
    }
  }
}
