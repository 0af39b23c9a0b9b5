using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Correlation.ThreadExit
{
  /// <summary>
  /// Task.Start: the task captured the execution context when it was constructed, and Start queues
  /// it to the thread pool.
  /// </summary>
  public class TaskStartExitCorrelation : ThreadExitBase
  {
    public override bool Handles(MethodPair method)
    {
      return method.MethodInfo.ClassName == TaskClassName && method.MethodInfo.MethodName == StartMethodName;
    }

    public override void Transform(MethodPair method, TransformerContext context)
    {
      var enqueue = FindDescendant(method, context, ThreadPoolWorkQueueClassName, EnqueueMethodName);

      if (enqueue?.Call.Arguments?.Count > 0 && enqueue.Call.Arguments[0].Values.Count > 0)
      {
        // The capture sits under Start, or else under the constructor of the same task.
        var capture = FindDescendant(method, context, ExecutionContextClassName, CaptureMethodName)
          ?? context.GetByInstanceId(method.Call.InstanceId)?
            .Where(c => c.MethodInfo.ClassName == TaskClassName && c.MethodInfo.MethodName == ConstructorMethodName)
            .Select(c => FindDescendant(c, context, ExecutionContextClassName, CaptureMethodName))
            .FirstOrDefault(c => c != null);

        CorrelateFromContextCapture(method, context, capture, enqueue.Call.Arguments[0].Values[0].ToPointerId(), ThreadingStyle.Task);
      }
    }
  }
}
