using System.Linq;
using Mindscape.SyroRia.Trace.PostProcess;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Correlation
{
  /// <summary>
  /// Records each async state machine seen in a trace, keyed by its instance ID, with its highest
  /// state and the threads it ran on, so traces of one async flow can be joined.
  /// </summary>
  public class AsyncStateCorrelation : ITraceTransformer
  {
    public bool Handles(MethodPair method)
    {
      return method.IsAsyncMoveNext() || method.IsAsyncStateMachineAttributeMethod();
    }

    public void Transform(MethodPair method, TransformerContext context)
    {
      // MoveNext runs on the state machine, whose state is its second argument (the first is the
      // this reference); the kickoff method returns the state machine.
      var moveNext = method.IsAsyncMoveNext();
      var id = moveNext ? method.Call.InstanceId : method.Call.ReturnValue.Values[0].ToPointerId();
      var state = moveNext && method.Call.Arguments[1].Values.FirstOrDefault() is int s ? s : -1;

      if (id == 0)
        return;

      if (!context.ProcessingContext.AsyncState.TryGetValue(id, out var capture))
        context.ProcessingContext.AsyncState[id] = capture = new AsyncStateCapture(id, state);

      if (state > capture.State)
        capture.State = state;

      if (!capture.Threads.Contains(context.Trace.ThreadId))
        capture.Threads.Add(context.Trace.ThreadId);
    }
  }
}
