using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Correlation.ThreadExit
{
  /// <summary>
  /// Task.ContinueWith: the continuation task it returns captures the execution context and is
  /// later run by whichever thread completes the antecedent; that task is the callback ID.
  /// </summary>
  public class TaskContinuationExitCorrelation : ThreadExitBase
  {
    public override bool Handles(MethodPair method)
    {
      return method.MethodInfo.ClassName == TaskClassName && method.MethodInfo.MethodName == ContinueWithMethodName
        && method.Call.ReturnValue?.Values.Count > 0;
    }

    public override void Transform(MethodPair method, TransformerContext context)
    {
      var capture = FindDescendant(method, context, ExecutionContextClassName, CaptureMethodName);
      CorrelateFromContextCapture(method, context, capture, method.Call.ReturnValue.Values[0].ToPointerId(), ThreadingStyle.TaskContinuation);
    }
  }
}
