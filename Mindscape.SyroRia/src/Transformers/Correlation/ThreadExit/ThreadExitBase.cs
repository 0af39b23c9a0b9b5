using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.SyroRia.Utils;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Correlation.ThreadExit
{
  /// <summary>
  /// Abstract base class for thread exit point correlation.
  /// </summary>
  public abstract class ThreadExitBase : CorrelateThreadsBase
  {
    /// <summary>
    /// Handles the basic transformation when the execution context is retrieved through a 
    /// flow capture call like CaptureSynchronizationContext or ExecutionContext.Capture.
    /// </summary>
    /// <param name="method">The method call that triggered the thread exit point.</param>
    /// <param name="context">The capture context.</param>
    /// <param name="capture">The call to the context capture mechanism.</param>
    /// <param name="callbackId">The callback ID of the callback for the new thread.</param>
    /// <param name="style">The <see cref="ThreadingStyle"/> of the thread exit.</param>
    /// <param name="correlatesWithASingleThread">
    /// If the thread exit results in a single thread being spawned, such as in the scenario
    /// of using a thread pool to queue up the thread.</param>
    /// <param name="continuationId">Forwarded to <see cref="AddThreadExitPoint" />.</param>
    protected void CorrelateFromContextCapture(
      MethodPair method, 
      TransformerContext context, 
      MethodPair capture, 
      ulong callbackId,
      ThreadingStyle style,
      bool correlatesWithASingleThread = true, 
      ulong continuationId = 0)
    {
      // The parent is looked up by ParentId, so a top-level call (parent not in the context) skips
      // the async bookkeeping entirely.
      var parentCall = context.GetById(method.Call.ParentId);

      if (parentCall != null && parentCall.IsAsyncMoveNext())
      {
        // Only async state machines already registered by instance ID get the callback ID
        // appended; unknown instances are left untouched rather than created here.
        if (context.ProcessingContext.AsyncState.ContainsKey(parentCall.Call.InstanceId))
          context.ProcessingContext.AsyncState[parentCall.Call.InstanceId].Tasks.Add(callbackId);
        
        // The state machine's MoveNext frame is dropped from the trace because the work continues
        // on the thread identified by callbackId.
        context.Trace.Remove(parentCall.Call);
      }
      
      // With no capture call, or a capture with no return value, the execution context ID falls
      // back to 0.
      ulong executionContextId = capture?.Call.ReturnValue?.Values[0].ToPointerId() ?? 0;

      AddThreadExitPoint(method, context, executionContextId, callbackId, style, correlatesWithASingleThread, continuationId);
    }

    /// <summary>
    /// Creates a representation of a thread exit point and adds it to the list of those to
    /// correlate against, and removes the method call from the trace. Note that this should 
    /// not be called for method calls that are going to propagate to another thread. For such
    /// calls, simply subscribe to the call's PreProcessed event.
    /// </summary>
    /// <param name="method">The method call that triggered the thread exit.</param>
    /// <param name="context">The method call's context.</param>
    /// <param name="executionContextId">The execution context ID of the new active thread.</param>
    /// <param name="callbackId">The callback ID that initialised the new active thread.</param>
    /// <param name="correlatesWithASingleThread">
    /// True, if a single thread is guaranteed to be spawned by the given scenario,
    /// false otherwise.
    /// </param>
    /// <param name="style">How any thread gets off the ground.</param>
    /// <param name="continuationId">The ID of a continuation point, if one is used.</param>
    /// <param name="completedTaskId">
    /// The ID of a completed task, if one was involved in specifying the thread success point.
    /// </param>
    protected void AddThreadExitPoint(
      MethodPair method, 
      TransformerContext context, 
      ulong executionContextId, 
      ulong callbackId,
      ThreadingStyle style, 
      bool correlatesWithASingleThread = true,
      ulong continuationId = 0, 
      ulong completedTaskId = 0)
    {
      // Parent may be null for a top-level call; SourceMethod is then null and
      // DurationToNextNeighbour falls back as below.
      var parent = context.GetById(method.Call.ParentId);
      var siblings = context.GetByParentId(method.Call.ParentId);
      
      if (siblings == null)
        return;

      // when a function has two outbound calls, and only one of them results in a thread exit point,
      // the exit point should be anchored to its next neighbour- not just to the top level method.
      siblings = siblings.OrderBy(c => c.Call.Timestamp).ToList();
      // IndexOf can return -1 if the method is not among its siblings, in which case no neighbour
      // is used.
      int position = siblings.IndexOf(method);
      // The end time of the exit call; gaps are measured from here.
      long exitCallEnd = method.Call.Timestamp + method.Call.Duration;

      // The neighbour is the next sibling by timestamp, or null when the method is the last
      // outbound call of its parent.
      ProfiledCall neighbour = position >= 0 && siblings.Count > position + 1
        ? siblings[position + 1].Call : null;

      // Example: exit call at 100 lasting 20 with next sibling at 150 gives
      // DurationToNextNeighbour 30; with no neighbour and parent at 0 lasting 200 it is 80; with
      // neither it is 0.
      var exitPoint = new ProfiledThreadCall
      {
        ParentId = method.Call.ParentId,
        Timestamp = method.Call.Timestamp,
        Duration = method.Call.Duration,
        CallbackId = callbackId,
        ExecutionContextId = executionContextId,
        ContinuationId = continuationId,
        CompletedTaskId = completedTaskId,
        SourceMethod = parent == null ? null : parent.MethodInfo.ClassName + "." + parent.MethodInfo.MethodName,
        DurationToNextNeighbour = neighbour == null
          ? parent?.Call.Timestamp + parent?.Call.Duration - exitCallEnd ?? 0
          : neighbour.Timestamp - exitCallEnd,
        ThreadingStyle = style,
        OwningThread = context.Trace as TraceDetails,
        CorrelatesWithASingleThread = correlatesWithASingleThread
      };

      // The placeholder must be added before the original call is removed so the slot in the trace
      // stays anchored.
      context.Trace.Add(exitPoint);
      // Registered globally so a later thread entry point with the same correlator can consume it.
      context.ProcessingContext.ThreadExitPoints.Add(exitPoint);

      context.Trace.Remove(method.Call,true);
    }

  }
}
