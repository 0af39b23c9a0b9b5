/*
 * Links profiled traces across threads. Each bundle is wrapped in a ThreadCorrelationContext, and
 * the context's thread exit and entry points are indexed by ThreadCorrelator in shared
 * dictionaries. Process delivers a bundle with neither kind of point at once. Otherwise it
 * registers the bundle, merges each entry-point context into the exit-point context with the same
 * correlator, resolves thread calls and exceptions within each primary context, and enqueues those
 * whose ShouldDeliver is true. PrimaryThreadContexts, ExitPoints and EntryPoints persist across
 * calls; entries leave them on delivery, through PerformPeriodicCleanup once past the tracking
 * time, or through FlushAll, which delivers everything pending.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Queue;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Common;
using Mindscape.Elrolix.Common.Interfaces.Utilities;

namespace Mindscape.SyroRia.Trace.PostProcess.ThreadCorrelation
{
    public abstract class ThreadCorrelationStrategyBase : IThreadCorrelationStrategy
    {
        /// <summary>
        /// Log key for correlation debug messages; the delivery warnings in DeliverAll use the
        /// bundle key instead.
        /// </summary>
        private const string LogKey = "ThreadCorrelation";

        /// <summary>
        /// Every delivered bundle goes here, and TryDeliverCompletedBundle is the only place that
        /// enqueues.
        /// </summary>
        private readonly IProcessingQueue<DetailsBundle> _outputQueue;
        private readonly IAgentLogger _logger;
        private readonly IDateProvider _dateProvider;

        public abstract bool Handles(DetailsBundle bundle);

        /// <summary>
        /// Contexts awaiting delivery. Only these are resolved by TryResolveAllAndDeliver and
        /// delivered by DeliverAll or FlushAll; a non-primary context reaches delivery only by
        /// being merged into one of them.
        /// </summary>
        protected readonly List<ThreadCorrelationContext> PrimaryThreadContexts = new List<ThreadCorrelationContext>();
        /// <summary>
        /// One context per exit correlator. The first context to register a correlator keeps it,
        /// because existing keys are never overwritten on registration.
        /// </summary>
        protected readonly ConcurrentDictionary<string, ThreadCorrelationContext> ExitPoints = new ConcurrentDictionary<string, ThreadCorrelationContext>();
        /// <summary>
        /// Several contexts can wait on the same entry correlator; each registration appends to the
        /// list for that key.
        /// </summary>
        protected readonly ConcurrentDictionary<string, List<ThreadCorrelationContext>> EntryPoints = new ConcurrentDictionary<string, List<ThreadCorrelationContext>>();

        protected ThreadCorrelationStrategyBase(IProcessingQueue<DetailsBundle> outputQueue, IAgentLogger logger, IDateProvider dateProvider)
        {
            _outputQueue = outputQueue;
            _logger = logger;
            _dateProvider = dateProvider;
        }

        /// <summary>
        /// The order matters. PerformCorrelation reads the dictionaries that
        /// SetupContextForCorrelation fills, and resolution runs on contexts after merging has
        /// gathered their points together.
        /// </summary>
        public void Process(PostProcessingBundleContext postProcessingContext)
        {
            var correlationContext = new ThreadCorrelationContext(postProcessingContext, _dateProvider);
            if (CheckForAndDeliverSynchronousRequest(correlationContext))
            {
                return;
            }

            SetupContextForCorrelation(correlationContext);
            
            PerformCorrelation();

            TryResolveAllAndDeliver();
        }

        /// <summary>
        /// Returns false without doing anything when the context has exit or entry points.
        /// Otherwise it resolves the bundle's own exceptions, delivers the bundle, and also
        /// delivers any pending primary contexts that now report ShouldDeliver. This context is
        /// never added to PrimaryThreadContexts.
        /// </summary>
        private bool CheckForAndDeliverSynchronousRequest(ThreadCorrelationContext correlationContext)
        {
            if (ContainsDataForCorrelation(correlationContext))
            {
                return false;
            }

            if (correlationContext.ExceptionDeliveryPoints.Count > 0)
            {
                TryResolveExceptionsFromBundle(correlationContext);
            }

            TryDeliverCompletedBundle(correlationContext);

            DeliverAll(PrimaryThreadContexts.ToArray());

            return true;
        }

        protected virtual bool ContainsDataForCorrelation(ThreadCorrelationContext correlationContext)
        {
            // True when there is at least one exit or entry point; for example, 0 exits and 2
            // entries gives true.
            return !(correlationContext.ThreadExitPoints.Count == 0 && correlationContext.ThreadEntryPoints.Count == 0);
        }

        protected virtual void SetupContextForCorrelation(ThreadCorrelationContext correlationContext)
        {
            // ASP.NET, or anything that lets data through in one trace
            if (correlationContext.Bundle.PrimaryTrace.IsPrimaryThread 
                || (correlationContext.ThreadExitPoints.Count > 0 && correlationContext.ThreadEntryPoints.Count == 0))
            {
                PrimaryThreadContexts.Add(correlationContext);
            }

            ExtractThreadExitAndEntryPoints(correlationContext);
        }

        protected void ExtractThreadExitAndEntryPoints(ThreadCorrelationContext correlationContext)
        {
            if (correlationContext.ThreadExitPoints.Count > 0)
            {
                foreach (var exitPoint in correlationContext.ThreadExitPoints)
                {
                    if (!ExitPoints.ContainsKey(exitPoint.ThreadCorrelator))
                    {
                        ExitPoints.TryAdd(exitPoint.ThreadCorrelator, correlationContext);
                    }
                }
            }

            if (correlationContext.ThreadEntryPoints.Count > 0)
            {
                foreach (var entryPoint in correlationContext.ThreadEntryPoints)
                {
                    if (!EntryPoints.ContainsKey(entryPoint.ThreadCorrelator))
                    {
                        EntryPoints.TryAdd(entryPoint.ThreadCorrelator, new List<ThreadCorrelationContext>(1));
                    }

                    // Every context carrying this entry correlator is appended, so two bundles
                    // with the same correlator are both merged when a matching exit appears.
                    EntryPoints[entryPoint.ThreadCorrelator].Add(correlationContext);
                }
            }
        }

        protected virtual void PerformCorrelation()
        {
            // Only entry correlators that have a registered exit are merged. Unmatched entries
            // wait for a later Process call or for periodic cleanup.
            if (EntryPoints.Count > 0 && ExitPoints.Count > 0)
            {
                // The snapshot keeps the enumeration stable while EntryPoints.TryRemove runs
                // inside the loop.
                var entryPoints = EntryPoints.ToArray();
                foreach (var entryPair in entryPoints)
                {
                    if (ExitPoints.ContainsKey(entryPair.Key))
                    {
                        entryPair.Value.ForEach(entryPointContext =>
                            {
                                var exitPointContext = ExitPoints[entryPair.Key];
                                // A context whose own exit and entry share a correlator is not
                                // merged into itself.
                                if (entryPointContext == exitPointContext)
                                {
                                    return;
                                }

                                // The entry context's exit correlators are read before MergeInto
                                // and then dropped from ExitPoints. The loop below then registers
                                // any exit-context correlator that has no key yet, so those that
                                // the exit context now lists point at it.
                                var movedExitCorrelators = entryPointContext.ThreadExitPoints.Select(x => x.ThreadCorrelator).ToList();
                                entryPointContext.MergeInto(exitPointContext);

                                movedExitCorrelators.ForEach(x =>
                                {
                                    ThreadCorrelationContext context;
                                    ExitPoints.TryRemove(x, out context);
                                });

                                foreach (var exitPoint in exitPointContext.ThreadExitPoints)
                                {
                                    if (!ExitPoints.ContainsKey(exitPoint.ThreadCorrelator))
                                    {
                                        ExitPoints.TryAdd(exitPoint.ThreadCorrelator, exitPointContext);
                                    }
                                }

                                // Clear runs last, after the re-registration, which reads only the
                                // exit context.
                                entryPointContext.Clear();
                            });

                        List<ThreadCorrelationContext> context1;
                        // The correlator is removed only after all of its waiting contexts are
                        // merged, so they are not merged twice.
                        EntryPoints.TryRemove(entryPair.Key, out context1);
                    }
                }
            }
        }

        private void TryResolveAllAndDeliver()
        {
            // A copy is taken because DeliverAll removes delivered contexts from
            // PrimaryThreadContexts.
            var currentThreadContexts = PrimaryThreadContexts.ToArray();
            foreach (var currentContext in currentThreadContexts)
            {
                // Thread calls are resolved before exceptions for each context.
                TryResolveThreadsFromBundle(currentContext);
                TryResolveExceptionsFromBundle(currentContext);
            }

            DeliverAll(currentThreadContexts);
        }

        /// <summary>
        /// forceDeliver is true only from FlushAll, and then every given context is delivered
        /// whatever ShouldDeliver returns. Callers pass copies, because the loop removes from
        /// PrimaryThreadContexts.
        /// </summary>
        private void DeliverAll(IEnumerable<ThreadCorrelationContext> currentThreadContexts, bool forceDeliver = false)
        {
            foreach (var completedContext in currentThreadContexts.Where(cxt => cxt.ShouldDeliver() || forceDeliver))
            {
                if (completedContext.ThreadExitPoints.Count > 0)
                {
                    // We deliver the bundle anyway, but resolve exit points from a dictionary by key, so we should remove them otherwise we leak memory
                    _logger.Log(completedContext.Bundle.Key, LogLevel.Debug,
                                string.Format("{0} has {1} unresolved thread exit points",
                                              completedContext.Bundle.PrimaryTrace.Key,
                                              completedContext.ThreadExitPoints.Count));

                    completedContext.ThreadExitPoints.ForEach(e =>
                        {
                            ThreadCorrelationContext context;
                            ExitPoints.TryRemove(e.ThreadCorrelator, out context);

                            // A ThreadId still 0 means that no entry match gave this exit a thread
                            // in TryResolveThreadsFromBundle, so the call is taken out of its
                            // owning thread.
                            if (e.ThreadId == 0)
                            {
                                e.OwningThread.Remove(e);
                            }
                        });
                }

                // An ExceptionId of -1 marks a site that no delivery point was linked to. Such
                // calls are removed so the bundle is delivered without them.
                var unresolvedExceptions = completedContext.ExceptionSites.Where(x => x.Call.ExceptionId == -1).ToArray();
                if (unresolvedExceptions.Length > 0)
                {
                    // We deliver the bundle anyway, but resolve exceptions from a list, so here we should remove them otherwise we leak memory
                    _logger.Log(completedContext.Bundle.Key, LogLevel.Debug,
                                string.Format("{0} has {1} unresolved exception sites",
                                              completedContext.Bundle.PrimaryTrace.Key,
                                              unresolvedExceptions.Length));

                    foreach (var exceptionSite in unresolvedExceptions)
                    {
                        exceptionSite.Trace.Remove(exceptionSite.Call);
                    }
                }

                TryDeliverCompletedBundle(completedContext);

                // We are done with this
                PrimaryThreadContexts.Remove(completedContext);
            }
        }

        /// <summary>
        /// Each delivery point is matched to the first exception site in the same context whose
        /// call InstanceId equals its ExceptionInstanceId. Points without a match are kept for a
        /// later pass, while matched or failing points are removed after the loop, since the
        /// collection is being enumerated.
        /// </summary>
        private void TryResolveExceptionsFromBundle(ThreadCorrelationContext processedContext)
        {
            var removePairs = new List<ExceptionDeliveryPoint>();

            foreach (var deliveryPoint in processedContext.ExceptionDeliveryPoints)
            {
                try
                {
                    var exceptionSite = processedContext.ExceptionSites.FirstOrDefault(e => e.Call.InstanceId == deliveryPoint.ExceptionInstanceId);

                    if (exceptionSite != null)
                    {
                        var details = new ProfiledExceptionDetails { ClassName = deliveryPoint.ClassName };

                        exceptionSite.Trace.Add(details);
                        // The site's call takes the ExceptionId of the details just added to its
                        // trace, plus the delivery point's CorrelationId.
                        exceptionSite.Call.ExceptionId = details.ExceptionId;
                        exceptionSite.Call.CorrelationId = deliveryPoint.CorrelationId;

                        _logger.Log(LogKey, LogLevel.Debug,
                            string.Format("Associating exception {0} ({1}) with call {2} on thread {3}, eii: {4}",
                                exceptionSite.Call.ExceptionId,
                                deliveryPoint.ClassName, 
                                exceptionSite.Call.Id,
                                exceptionSite.Trace.Key,
                                deliveryPoint.ExceptionInstanceId));

                        // ContextId and Version are copied only when the site's trace lacks them
                        // and the delivery trace has them, so existing values are never
                        // overwritten.
                        if (string.IsNullOrEmpty(exceptionSite.Trace.ContextId) && !string.IsNullOrEmpty(deliveryPoint.Trace.ContextId))
                        {
                            exceptionSite.Trace.ContextId = deliveryPoint.Trace.ContextId;
                            _logger.Log(LogKey, LogLevel.Debug,
                                "Attaching context id of " + deliveryPoint.Trace.ContextId + " to thread " + exceptionSite.Trace.Key);
                        }

                        if (string.IsNullOrEmpty(exceptionSite.Trace.Version) && !string.IsNullOrEmpty(deliveryPoint.Trace.Version))
                        {
                            exceptionSite.Trace.Version = deliveryPoint.Trace.Version;
                            _logger.Log(LogKey, LogLevel.Debug,
                                "Attaching version of " + deliveryPoint.Trace.Version + " to thread " + exceptionSite.Trace.Key);
                        }
                        removePairs.Add(deliveryPoint);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex);
                    // A point that throws is dropped, so it is not retried on every pass.
                    removePairs.Add(deliveryPoint);
                }
            }

            removePairs.ForEach(d =>
                {
                    processedContext.ExceptionDeliveryPoints.Remove(d);
                });
        }

        /// <summary>
        /// Each exit point is matched against entry points of the same context with equal
        /// ExecutionContextId and CallbackId, and one exit can match several entries. Matched exits
        /// are removed after the loop, except timer exits that may still match again.
        /// </summary>
        private void TryResolveThreadsFromBundle(ThreadCorrelationContext correlationContext)
        {
            var removePoints = new List<ProfiledThreadCall>();

            foreach (var exitPoint in correlationContext.ThreadExitPoints)
            {
                try
                {
                    foreach (var entryMatch in correlationContext.ThreadEntryPoints.Where(
                        e => e.ExecutionContextId == exitPoint.ExecutionContextId && e.CallbackId == exitPoint.CallbackId))
                    {
                        _logger.Log(LogKey, LogLevel.Debug, string.Format("Associating thread call {0} with thread {1}, ec: {2}, callback: {3}", exitPoint.Id, entryMatch.Trace.Key, entryMatch.ExecutionContextId, entryMatch.CallbackId));

                        // Thread callback method should have a thread id of 0 if it's from a new thread that has just been correlated
                        // it may also have a thread id if it's from a control like a progress bar that waits on another thread
                        if (exitPoint.ThreadId == 0 || (exitPoint.ThreadId != 0 && exitPoint.ThreadingStyle == ThreadingStyle.Timer ))
                        {
                            exitPoint.ThreadId = entryMatch.Trace.ThreadId;
                            exitPoint.SequenceNo = entryMatch.Trace.SequenceNo;

                            // getting duration between this and the next method call in the original thread, as correlations from the thread pool (or whereever) can be way off
                            exitPoint.Duration += Math.Min(exitPoint.DurationToNextNeighbour, entryMatch.Trace.EntryPoint.Timestamp - (exitPoint.Timestamp + exitPoint.Duration));

                            // IsThreadAsync can also add this exit's CallbackId to a known task
                            // set, so later continuations are recognised as async.
                            if (IsThreadAsync(exitPoint, correlationContext))
                            {
                                exitPoint.ThreadingStyle = ThreadingStyle.Async;
                            }

                            // The entry trace takes the owner and the style after any change to
                            // Async above.
                            entryMatch.Trace.OwnerThreadId = exitPoint.OwningThread.ThreadId;
                            entryMatch.Trace.ThreadingStyle = exitPoint.ThreadingStyle;
                        }

                        if (!string.IsNullOrEmpty(exitPoint.SourceMethod))
                        {
                            var method = exitPoint.SourceMethod;
                            // Example: SourceMethod "System.Threading.Tasks.Task.Run" from owning
                            // thread 4 becomes "Thread #4"; with Task style and ThreadId 9 the
                            // label reads "Thread #9 executing Task from Thread #4".
                            if (method.StartsWith("System."))
                            {
                                method = "Thread #" + exitPoint.OwningThread.ThreadId.ToString();
                            }

                            // Default label for styles that the switch does not list.
                            var methodName = String.Format("Thread #{0} callback from {1}", exitPoint.ThreadId, method);

                            switch (exitPoint.ThreadingStyle)
                            {
                                case ThreadingStyle.ThreadStart:
                                    methodName = String.Format("Thread #{0} started from {1}", exitPoint.ThreadId, method);
                                    break;
                                case ThreadingStyle.Timer:
                                    methodName = String.Format("Thread #{0} timed callback from {1}", exitPoint.ThreadId, method);
                                    break;
                                case ThreadingStyle.Task:
                                    methodName = String.Format("Thread #{0} executing Task from {1}", exitPoint.ThreadId, method);
                                    break;
                                case ThreadingStyle.TaskContinuation:
                                    methodName = String.Format("Thread #{0} executing Task continuation from {1}", exitPoint.ThreadId, method);
                                    break;
                                case ThreadingStyle.Async:
                                    methodName = String.Format("Thread #{0} async callback from {1}", exitPoint.ThreadId, method);
                                    break;
                                case ThreadingStyle.ThreadPool:
                                    methodName = String.Format("Thread #{0} queued to thread pool from {1}", exitPoint.ThreadId, method);
                                    break;
                            }

                            // The label is a method info with an empty class name; its FunctionId
                            // is used below once it has been added to the entry trace.
                            var threadLabelMethod = new ProfiledMethodInfo{ ClassName = "", MethodName = methodName};

                            entryMatch.Trace.Add(threadLabelMethod);

                            // PipeLineRuntime invokes intermediate methods per module that depend on where the call comes
                            // The underlying call doesn't though, lets rewrite it so there's no overlapping of names 
                            var entryMethodInfo = entryMatch.Trace.FindMethodInfo(entryMatch.Trace.EntryPoint.FunctionId);
                            // When the entry is the pipeline's notification method with exactly
                            // one child method call, that child is relabelled. Otherwise the entry
                            // point itself is relabelled.
                            if (entryMethodInfo != null
                                && entryMethodInfo.ClassName == "System.Web.Hosting.PipelineRuntime"
                                && entryMethodInfo.MethodName == "ProcessRequestNotification")
                            {
                                var children = entryMatch.Trace.GetChildrenByParentId(entryMatch.Trace.EntryPoint.Id);
                                if (children != null && children.Count == 1)
                                {
                                    var actualCall = children[0] as ProfiledMethodCall;
                                    if (actualCall != null)
                                    {
                                        actualCall.FunctionId = threadLabelMethod.FunctionId;
                                        // Source is set to Unknown; EmptyThreadFilter treats a
                                        // thread whose only remaining call is such a method call
                                        // as empty.
                                        actualCall.Source = MethodCallSource.Unknown;
                                    }
                                }
                            }
                            else
                            {
                                entryMatch.Trace.EntryPoint.FunctionId = threadLabelMethod.FunctionId;
                                entryMatch.Trace.EntryPoint.Source = MethodCallSource.Unknown;
                            }
                        }

                        // Keep timer events around until we are sure they won't be used again
                        if (exitPoint.ThreadingStyle != ThreadingStyle.Timer
                            || exitPoint.CorrelatesWithASingleThread)
                        {
                            removePoints.Add(exitPoint);
                            ThreadCorrelationContext context;
                            ExitPoints.TryRemove(exitPoint.ThreadCorrelator, out context);
                        }
                    }
                }
                catch(Exception ex)
                {
                    _logger.LogException(ex);

                    // An exit that throws is dropped both from this context and from ExitPoints,
                    // so it is not retried.
                    removePoints.Add(exitPoint);
                    ThreadCorrelationContext context;
                    ExitPoints.TryRemove(exitPoint.ThreadCorrelator, out context);
                }
            }

            // Removal happens after the loop because ThreadExitPoints is enumerated above.
            removePoints.ForEach(r => correlationContext.ThreadExitPoints.Remove(r));
        }

        /// <summary>
        /// An exit counts as async in two cases: when its CompletedTaskId (only if above 0) belongs
        /// to a known async state, which then also gains its CallbackId, or when its ThreadId or
        /// CallbackId already appears in any async state.
        /// </summary>
        private bool IsThreadAsync(ProfiledThreadCall exitPoint, ThreadCorrelationContext context)
        {
            if (exitPoint.CompletedTaskId > 0)
            {
                var completedTask = context.AsyncState.FirstOrDefault(x => x.Tasks.Contains(exitPoint.CompletedTaskId));
                if (completedTask != null)
                {
                    completedTask.Tasks.Add(exitPoint.CallbackId);
                    return true;
                }
            }

            var existingAsyncCall = context.AsyncState.FirstOrDefault(x => x.Threads.Contains(exitPoint.ThreadId) || x.Tasks.Contains(exitPoint.CallbackId));
            return existingAsyncCall != null;
        }

        /// <summary>
        /// Does nothing for a null bundle. Otherwise it drops all of the context's entry and exit
        /// correlators, including whole entry lists shared with other contexts, runs
        /// CleanRemovedCalls on each trace, and enqueues the bundle.
        /// </summary>
        private void TryDeliverCompletedBundle(ThreadCorrelationContext context)
        {
            if (context.Bundle == null)
            {
                return;
            }

            foreach (var entryPoint in context.ThreadEntryPoints)
            {
                List<ThreadCorrelationContext> context1;
                EntryPoints.TryRemove(entryPoint.ThreadCorrelator, out context1);
            }

            foreach (var exitPoint in context.ThreadExitPoints)
            {
                ThreadCorrelationContext threadCorrelationContext;
                ExitPoints.TryRemove(exitPoint.ThreadCorrelator, out threadCorrelationContext);
            }

            foreach (var trace in context.Bundle.Traces)
            {
                trace.CleanRemovedCalls();
            }

            _outputQueue.Enqueue(context.Bundle);
        }

        /// <summary>
        /// An entry correlator is dropped when any of its waiting contexts is past the maximum
        /// tracking time, and an exit correlator when its own context is. PrimaryThreadContexts
        /// itself is not touched here.
        /// </summary>
        public virtual void PerformPeriodicCleanup()
        {
            var recordsToRemove = new List<string>();
            foreach (var kvp in EntryPoints.ToArray())
            {
                foreach (var context in kvp.Value)
                {
                    if (context.IsPastMaximumTrackingTime())
                    {
                        recordsToRemove.Add(kvp.Key);
                        break;
                    }
                }
            }
            recordsToRemove.ForEach(x =>
            {
                List<ThreadCorrelationContext> context1;
                EntryPoints.TryRemove(x, out context1);
            });

            recordsToRemove.Clear();

            foreach (var kvp in ExitPoints.ToArray())
            {
                if (kvp.Value != null && kvp.Value.IsPastMaximumTrackingTime())
                {
                    recordsToRemove.Add(kvp.Key);
                }
            }
            recordsToRemove.ForEach(x =>
            {
                ThreadCorrelationContext context;
                ExitPoints.TryRemove(x, out context);
            });
        }

        /// <summary>
        /// Delivers every pending primary context regardless of ShouldDeliver, with the same
        /// removal of unresolved exit points and exceptions that DeliverAll applies.
        /// </summary>
        public void FlushAll()
        {
            var currentThreadContexts = PrimaryThreadContexts.ToArray();
            DeliverAll(currentThreadContexts, true);
        }
    }
}
