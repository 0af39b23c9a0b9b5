using Mindscape.SyroRia.Utils;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Correlation.ThreadEntry
{
  /// <summary>
  /// Supports cases where the TimerQueueTimer.CallCallback method is the first method called
  /// on a thread. This is the typical case, unless the user is using a StartNew call directly
  /// on the stack (which is not accounted for). In the former case, we need to use custom
  /// view filters to show it, since it never makes it to the final trace file.
  /// </summary>
  public class TimerQueueCallbackEntryCorrelation : ThreadEntryBase
  {
    public override bool Handles(MethodPair method)
    {
      if (method.Call.ParentId == 0 && method.MethodInfo.ClassName == TimerQueueTimerClassName
        && method.MethodInfo.MethodName == CallCallbackMethodName)
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Handles timer callbacks either through a CreateCopy followed by Run, or through a direct Run
    /// as the first child.
    /// </summary>
    public override void Transform(MethodPair method, TransformerContext context)
    {
      var children = context.GetByParentId(method.Call.Id);

      if (children == null || children.Count == 0)
        return;

      // the first section is the more advanced case. here, TimerQueueTimer.CallCallback calls ExecutionContext.CreateCopy
      // and we can determine its return value object. then next in the trace, we know that ExecutionContext.RunInternal
      // will have that object, and we can use its returned callback ID to create the thread entry point.
      
      // the second case doesn't account for TimerQueueTimer.CallCallback being directly on a thread stack with its
      // callback invoked directly in the method. but the first case is more typical.
      if (children.Count == 2 && children[0].MethodInfo.ClassName == ExecutionContextClassName 
        && children[0].MethodInfo.MethodName == CreateCopyMethodName
        && children[1].MethodInfo.ClassName == ExecutionContextClassName)
      {
        if (children[1].MethodInfo.MethodName == RunMethodName || children[1].MethodInfo.MethodName == RunInternalMethodName)
        {
          if (children[1].Call.Arguments != null && children[1].Call.Arguments.Count == 2)
          {
            // In the copy case the execution context ID is the instance ID of CreateCopy rather
            // than Run's first argument.
            ulong executionContextId = children[0].Call.InstanceId;
            ulong callbackId = children[1].Call.Arguments[1].Values[0].ToPointerId();

            AddThreadEntryPoint(executionContextId, context, method.Call, callbackId);
          }

          // Once the CreateCopy and Run pair is seen, the fallback is skipped even if Run had the
          // wrong number of arguments.
          return;
        }
      }

      // Fallback for a direct Run or RunInternal call with no preceding copy.
      if (children[0].MethodInfo.ClassName == ExecutionContextClassName)
      {
        if (children[0].MethodInfo.MethodName == RunMethodName || children[0].MethodInfo.MethodName == RunInternalMethodName)
          CorrelateByRunInternal(children[0], context, method.Call);
      }
    }
  }
}
