using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Correlation.ThreadExit
{
  /// <summary>
  /// Task.Run: the new task captures the execution context and is queued to the thread pool; the
  /// queued work item is the callback ID the dispatching thread reports.
  /// </summary>
  public class TaskRunExitCorrelation : ThreadExitBase
  {
    public override bool Handles(MethodPair method)
    {
      return method.MethodInfo.ClassName == TaskClassName && method.MethodInfo.MethodName == RunMethodName;
    }

    public override void Transform(MethodPair method, TransformerContext context)
    {
      var enqueue = FindDescendant(method, context, ThreadPoolWorkQueueClassName, EnqueueMethodName);

      if (enqueue?.Call.Arguments?.Count > 0 && enqueue.Call.Arguments[0].Values.Count > 0)
      {
        var capture = FindDescendant(method, context, ExecutionContextClassName, CaptureMethodName);
        CorrelateFromContextCapture(method, context, capture, enqueue.Call.Arguments[0].Values[0].ToPointerId(), ThreadingStyle.Task);
      }
    }
  }
}
