/*
 * Turns a Thread start-helper setup call into a ThreadStart exit point. It looks for a later
 * Thread Start sibling under the same parent. It descends through nested Start calls until it
 * finds an ExecutionContext Capture. It then records the exit, taking the callback id from the
 * setup call's first argument and the execution context id from the capture's return value.
 */
using Mindscape.SyroRia.Utils;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Correlation.ThreadExit
{
  public class ThreadStartExitCorrelation : ThreadExitBase
  {
    public override bool Handles(MethodPair method)
    {
      if (method.MethodInfo.ClassName == ThreadClassName
        && method.MethodInfo.MethodName == SetStartHelperMethodName)
      {
        // Transform reads Arguments[0].Values[0] as the callback id, so only calls that have that
        // value are accepted.
        if (method.Call.Arguments?.Count > 0)
        {
          // the first argument, at index 0, is the this reference.
          if(method.Call.Arguments[0].Values?.Count > 0)
          {
            // we have an instance id that we can retrieve it by.
            return true;
          }
        }
      }

      return false;
    }

    public override void Transform(MethodPair method, TransformerContext context)
    {
      var siblings = context.GetByParentId(method.Call.ParentId);

      if (siblings == null)
        return;

      foreach (var sibling in siblings)
      {
        // Only siblings with a larger call id count, so Start calls recorded before the setup call
        // are ignored. The loop stops at the first one that correlates.
        if (sibling.Call.Id > method.Call.Id && sibling.MethodInfo.ClassName == ThreadClassName
          && sibling.MethodInfo.MethodName == StartMethodName && TransformRecursive(sibling, context, method))
          return;
      }
    }

    private bool TransformRecursive(MethodPair startMethod, TransformerContext context, MethodPair rootMethod)
    {
      var subcalls = context.GetByParentId(startMethod.Call.Id);

      if (subcalls == null || subcalls.Count == 0)
        return false;

      // A Start call whose first subcall is another Start is followed downward, and only the first
      // subcall at each level is checked.
      if (subcalls[0].MethodInfo.ClassName == ThreadClassName && subcalls[0].MethodInfo.MethodName == StartMethodName)
      {
        return TransformRecursive(subcalls[0], context, rootMethod);
      }

      if (subcalls[0].MethodInfo.ClassName == ExecutionContextClassName 
        && subcalls[0].MethodInfo.MethodName == CaptureMethodName)
      {
        // Besides adding the exit point, this drops an enclosing async MoveNext call and adds the
        // callback id to that call's async state.
        CorrelateFromContextCapture(rootMethod, context, subcalls[0], 
          rootMethod.Call.Arguments[0].Values[0].ToPointerId(), ThreadingStyle.ThreadStart);
        context.Trace.Remove(rootMethod.Call);
        return true;
      }

      return false;
    }
  }
}
