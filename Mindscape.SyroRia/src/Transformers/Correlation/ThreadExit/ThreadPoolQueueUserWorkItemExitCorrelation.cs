using Mindscape.SyroRia.Utils;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Correlation.ThreadExit
{
  /// <summary>
  /// Framework 4.0-
  /// </summary>
  public class ThreadPoolQueueUserWorkItemExitCorrelation : ThreadExitBase
  {
    /// <summary>
    /// Matches the pool's QueueUserWorkItem call, whose children must be a capture followed by the
    /// work queue Enqueue.
    /// </summary>
    public override bool Handles(MethodPair method)
    {
      if (method.MethodInfo.ClassName == ThreadPoolClassName
        && method.MethodInfo.MethodName == QueueUserWorkItemMethodName)
        return true;

      return false;
    }

    public override void Transform(MethodPair method, TransformerContext context)
    {
      var children = context.GetByParentId(method.Call.Id);

      if (children == null || children.Count < 2)
        return;

      // there must be an execution context capture and a call to ThreadPool.ThreadPoolWorkQueue.Enqueue.
      // in that case, the call to enqueue is responsible for the creation of a callback ID and execution context withn the thread pool.
      // these will be used as the reference points for future thread entries.
      if (children[0].MethodInfo.ClassName == ExecutionContextClassName
        && children[0].MethodInfo.MethodName == CaptureMethodName
        && children[1].MethodInfo.ClassName == ThreadPoolWorkQueueClassName
        && children[1].MethodInfo.MethodName == EnqueueMethodName)
      {
        // The first argument of Enqueue supplies the callback ID that the dispatch side later
        // reports.
        ulong callbackId = children[1].Call.Arguments[0].Values[0].ToPointerId();
        CorrelateFromContextCapture(method, context, children[0], callbackId, ThreadingStyle.ThreadPool);
      }
    }
  }
}
