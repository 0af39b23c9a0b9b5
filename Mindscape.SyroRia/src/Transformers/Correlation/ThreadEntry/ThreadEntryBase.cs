using System.Linq;
using Mindscape.SyroRia.Trace.PostProcess;
using Mindscape.SyroRia.Utils;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Correlation.ThreadEntry
{
  public abstract class ThreadEntryBase : CorrelateThreadsBase
  {
    /// <summary>
    /// Handles cases where a thread entry point's method call's delegate is of
    /// <see cref="Task" />.
    /// </summary>
    protected void CorrelateByExecuteEntry(MethodPair method, TransformerContext context, ProfiledMethodCall root)
    {
      // Descends through nested ExecuteEntry calls via the first child only; any other first child
      // ends the search without correlating.
      var children = context.GetByParentId(method.Call.Id);

      if (children == null || children.Count == 0)
        return;

      if (children[0].MethodInfo.ClassName == TaskClassName
        && children[0].MethodInfo.MethodName == ExecuteEntryMethodName)
      {
        CorrelateByExecuteEntry(children[0], context, root);
        return;
      }

      if (children[0].MethodInfo.ClassName == ExecutionContextClassName)
      {
        if (children[0].MethodInfo.MethodName == RunMethodName || children[0].MethodInfo.MethodName == RunInternalMethodName)
          CorrelateByRunInternal(children[0], context, root);
      }
    }

    /// <summary>
    /// Handles cases where a thread entry point is queued into the <see cref="ThreadPool" />
    /// with a captured <see cref="ExecutionContext" />, or where there is no capture but it is
    /// known from the previous call to a <see cref="ThreadStart" /> delegate.
    /// </summary>
    protected void CorrelateByRunInternal(MethodPair method, TransformerContext context, ProfiledMethodCall root)
    {
      // Expects exactly two arguments: execution context first, callback second, each with at
      // least one value.
      if (method.Call.Arguments != null && method.Call.Arguments.Count == 2)
      {
        ulong executionContextId = method.Call.Arguments[0].Values[0].ToPointerId();
        ulong callbackId = method.Call.Arguments[1].Values[0].ToPointerId();

        AddThreadEntryPoint(executionContextId, context, root, callbackId);
      }
    }

    protected void AddThreadEntryPoint(ulong executionContextId, TransformerContext context, ProfiledMethodCall root,
      ulong callbackId)
    {
      var entryPoint = new ThreadEntryPoint()
      {
        ExecutionContextId = executionContextId,
        CallbackId = callbackId,
        Trace = context.Trace as TraceDetails,
        OwningBundle = context.ProcessingContext.Bundle,
        MethodCall = root
      };

      // An entry whose correlator matches a pending exit of its own trace ran inline, so the exit
      // placeholder leaves both the list and its trace. An exit of another trace in the bundle is
      // left for the thread correlation to join.
      var exitPoint = context.ProcessingContext.ThreadExitPoints.FirstOrDefault(x => x.ThreadCorrelator == entryPoint.ThreadCorrelator && x.OwningThread == entryPoint.Trace);

      if (exitPoint != null)
      {
        context.ProcessingContext.ThreadExitPoints.Remove(exitPoint);
        context.Trace.Remove(exitPoint);
      }
      else
      {
        // With no exit of its own trace, the entry is kept for the thread correlation to match with
        // an exit of any thread; processing order between threads therefore does not matter.
        context.ProcessingContext.ThreadEntryPoints.Add(entryPoint);
      }
    }
  }
}
