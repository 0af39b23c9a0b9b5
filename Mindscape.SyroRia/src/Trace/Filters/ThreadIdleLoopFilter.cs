using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Filters
{
    /// <summary>
    /// Works on the whole bundle rather than per trace, because removing an idle primary trace
    /// means promoting another trace into its place.
    /// </summary>
    public class ThreadIdleLoopFilter : IBundleFilter
    {
        private const int MinimumCallLimit = 3;

        public string Name
        {
            get { return "Thread Idle Loop"; }
        }

        public bool SaveDebugOutputOnFailure { get; }

        public IFilterResult Accept(DetailsBundle bundle)
        {
            bool primaryTraceSet = false;

            if (bundle.ThreadTraces != null)
            {
                // Loop through all the trace details and check them all
                var keepList = new List<ITraceDetails>();
                // The primary trace is checked first, so it stays primary unless it is itself
                // idle.
                foreach (var trace in new[] {bundle.PrimaryTrace}.Concat(bundle.ThreadTraces))
                {
                    if (!IsIdleLoop(trace))
                    {
                        // The first trace that is not an idle loop becomes the primary trace,
                        // the remaining ones are kept as thread traces
                        if (!primaryTraceSet)
                        {
                            bundle.SetPrimaryTrace(trace);
                            primaryTraceSet = true;
                        }
                        else
                        {
                            keepList.Add(trace);
                        }
                    }
                }

                // Idle thread traces are dropped; the promoted primary trace is not duplicated
                // into this list.
                bundle.ThreadTraces = keepList;
            }

            // When every trace was idle, the primary trace is unchanged and still idle, so the
            // bundle fails here.
            return IsIdleLoop(bundle.PrimaryTrace) ? new FilterFailureResult("Thread is in idle loop") : new FilterSuccessResult();
        }

        private bool IsIdleLoop(ITraceDetails trace)
        {
            // If we have a very small trace and it contains only really low-level Threading calls, we don't
            // want to store it as it shows the thread in idle mode
            if (trace.Calls.Count <= MinimumCallLimit &&
                trace.Methods.All(m => m.ClassName.StartsWith("System.Threading.")))
            {
                return true;
            }

            return false;
        }
    }
}
