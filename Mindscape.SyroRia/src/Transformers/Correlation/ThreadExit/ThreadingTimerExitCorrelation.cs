/*
 * Records a timer setup call as a Timer exit point. Its first two children must be an
 * ExecutionContext Capture and a TimerQueueTimer Change that has exactly one argument holding one
 * value.
 */
using Mindscape.SyroRia.Utils;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Correlation.ThreadExit
{
  public class ThreadingTimerExitCorrelation : ThreadExitBase
  {
    public override bool Handles(MethodPair method)
    {
      if (method.MethodInfo.ClassName == TimerClassName
        && method.MethodInfo.MethodName == TimerSetupMethodName)
        return true;

      return false;
    }

    public override void Transform(MethodPair method, TransformerContext context)
    {
      var children = context.GetByParentId(method.Call.Id);

      if (children == null || children.Count < 2)
        return;

      // there must be an execution context capture and a queue timer change
      // with a single due time value.
      if (children[0].MethodInfo.ClassName == ExecutionContextClassName
        && children[0].MethodInfo.MethodName == CaptureMethodName
        && children[1].MethodInfo.ClassName == TimerQueueTimerClassName
        && children[1].MethodInfo.MethodName == ChangeMethodName
        && children[1].Call.Arguments != null
        && children[1].Call.Arguments.Count == 1
        && children[1].Call.Arguments[0].Values != null
        && children[1].Call.Arguments[0].Values.Count == 1)
      {
        // A due time of uint.MaxValue marks the exit as correlating with a single thread; any
        // other value leaves that flag false.
        uint dueTime = (uint) children[1].Call.Arguments[0].Values[0];
        // The TimerQueueTimer instance id serves as the callback id that entries on the timer
        // thread are matched against.
        ulong callbackId = children[1].Call.InstanceId;

        CorrelateFromContextCapture(method, context, children[0], callbackId,
          ThreadingStyle.Timer, dueTime == uint.MaxValue);
        // The Change call is removed from the trace too; AddThreadExitPoint already removes the
        // setup call itself.
        context.Trace.Remove(children[1].Call);
      }
    }
  }
}
