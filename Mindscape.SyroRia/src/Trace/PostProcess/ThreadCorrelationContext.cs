/*
 * Gathers one bundle's thread entry and exit points, exception sites and async state captures, and
 * decides when the bundle may be released. A context is ready at once when it has no exit points
 * and no async state; otherwise it waits until ten seconds after construction. MergeInto copies
 * this context's data into a target context. It then joins pairs of exit points that share a
 * continuation id. Clear empties the lists and drops the bundle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Common.Interfaces.Utilities;

namespace Mindscape.SyroRia.Trace.PostProcess
{
    public class ThreadCorrelationContext
    {
        /// <summary>
        /// Window, measured from _created, after which a context with pending exit points or async
        /// state is delivered anyway.
        /// </summary>
        private const int MaximumTrackingTimeSeconds = 10;

        private readonly IDateProvider _dateProvider;
        private DetailsBundle _bundle;

        private readonly List<ThreadEntryPoint> _threadEntryPoints;
        private readonly List<ProfiledThreadCall> _threadExitPoints;
        private readonly List<ExceptionDeliveryPoint> _exceptionDeliveryPoints;
        private readonly List<ExceptionSite> _exceptionSites;
        private readonly List<AsyncStateCapture> _asyncState;

        private readonly DateTime _created;

        public ThreadCorrelationContext(PostProcessingBundleContext postProcessingBundleContext, IDateProvider dateProvider)
        {
            _dateProvider = dateProvider;
            _created = dateProvider.UtcNow;

            _bundle = postProcessingBundleContext.Bundle;
            _threadExitPoints = postProcessingBundleContext.ThreadExitPoints;
            _threadEntryPoints = postProcessingBundleContext.ThreadEntryPoints;

            _exceptionDeliveryPoints = postProcessingBundleContext.ExceptionDeliveryPoints;
            _exceptionSites = postProcessingBundleContext.ExceptionSites;

            // ToList takes a snapshot of the source's Values, so captures added to the source
            // later are not seen here, while MergeInto can add to this list.
            _asyncState = postProcessingBundleContext.AsyncState.Values.ToList();
        }

        public DetailsBundle Bundle => _bundle;

        public List<ThreadEntryPoint> ThreadEntryPoints => _threadEntryPoints;

        public List<ProfiledThreadCall> ThreadExitPoints => _threadExitPoints;

        public List<ExceptionDeliveryPoint> ExceptionDeliveryPoints => _exceptionDeliveryPoints;

        public List<ExceptionSite> ExceptionSites => _exceptionSites;

        public List<AsyncStateCapture> AsyncState => _asyncState;

        /// <summary>
        /// True at once when nothing awaits correlation; otherwise true only after the tracking
        /// window has passed, e.g. a context created at time t with one exit point returns false
        /// until just after t plus 10 seconds.
        /// </summary>
        public bool ShouldDeliver()
        {
            if (ThreadExitPoints.Count == 0 && AsyncState.Count == 0)
            {
                return true;
            }

            return IsPastMaximumTrackingTime();
        }

        public bool IsPastMaximumTrackingTime()
        {
            // Strict comparison: exactly ten seconds after creation still counts as within the
            // window.
            if (_created.AddSeconds(MaximumTrackingTimeSeconds) < _dateProvider.UtcNow)
            {
                return true;
            }

            return false;
        }

        public void MergeInto(ThreadCorrelationContext other)
        {
            // Nothing is merged, not even the lists, when either side has no bundle, e.g. after
            // Clear.
            if (Bundle == null || other.Bundle == null)
            {
                return;
            }

            foreach (ITraceDetails trace in _bundle.Traces)
            {
                // Contains skips traces already in the target, so merging the same context twice
                // does not duplicate traces; the lists below are appended without such a check.
                if (other.Bundle.ThreadTraces.Contains(trace) == false)
                {
                    other.Bundle.ThreadTraces.Add(trace);
                }
            }

            // Re-sorts so the appended traces take their place in timestamp order.
            other.Bundle.ThreadTraces.Sort((t1, t2) => t1.Timestamp.CompareTo(t2.Timestamp));

            other.ThreadEntryPoints.AddRange(_threadEntryPoints);
            other.ThreadExitPoints.AddRange(_threadExitPoints);
            other.ExceptionSites.AddRange(_exceptionSites);
            other.ExceptionDeliveryPoints.AddRange(_exceptionDeliveryPoints);

            foreach (AsyncStateCapture state in _asyncState)
            {
                // Captures with the same Id are combined: tasks and threads are appended and the
                // larger State is kept; unmatched captures are added by reference.
                AsyncStateCapture existingState = other.AsyncState.FirstOrDefault(x => x.Id == state.Id);
                if (existingState != null)
                {
                    existingState.Tasks.AddRange(state.Tasks);
                    existingState.Threads.AddRange(state.Threads);

                    if (state.State > existingState.State)
                    {
                        existingState.State = state.State;
                    }
                }
                else
                {
                    other.AsyncState.Add(state);
                }
            }

            // Only a continuation id held by exactly two exit points is joined, and only when one
            // has ExecutionContextId 0 and the other does not; two zeros or two nonzeros leave one
            // variable null and are skipped.
            foreach(var pair in other.ThreadExitPoints.GroupBy(t => t.ContinuationId))
            {
                if (pair.Count() == 2)
                {
                    ProfiledThreadCall threadCorrelationPoint = null, executionCorrelationPoint = null;
                    foreach (var item in pair)
                    {
                        if (item.ExecutionContextId == 0)
                            executionCorrelationPoint = item;
                        else
                            threadCorrelationPoint = item;
                    }

                    if (executionCorrelationPoint != null && threadCorrelationPoint != null)
                    {
                        // The zero-id point takes the other's execution context id with its own
                        // callback id and is relabelled by its thread, and the nonzero point is
                        // removed from its thread and from the exit points, e.g. ids 0 and 7 on
                        // one continuation leave a single point correlated through 7.
                        executionCorrelationPoint.UpdateThreadCorrelator(threadCorrelationPoint.ExecutionContextId, executionCorrelationPoint.CallbackId);

                        executionCorrelationPoint.SourceMethod = "Thread #" + executionCorrelationPoint.OwningThread.ThreadId;

                        threadCorrelationPoint.OwningThread.Remove(threadCorrelationPoint);
                        other.ThreadExitPoints.Remove(threadCorrelationPoint);
                    }
                }
            }
        }

        internal void Clear()
        {
            _threadEntryPoints.Clear();
            _threadExitPoints.Clear();
            _exceptionSites.Clear();
            _exceptionDeliveryPoints.Clear();
            // With the bundle null, any later MergeInto involving this context returns early.
            _bundle = null;
        }
    }
}
