/*
 * Removes from a bundle each thread trace whose only non-removed call is a ProfiledMethodCall with
 * Unknown source. It also removes every ProfiledThreadCall in the bundle's traces that carries
 * that thread's id, and always returns null.
 */
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Filters
{
    public class EmptyThreadFilter : IBundleFilter
    {
        public string Name
        {
            get
            {
                return "Remove Empty Threads";
            }
        }

        public bool SaveDebugOutputOnFailure
        {
            get
            {
                return false;
            }
        }

        public IFilterResult Accept(DetailsBundle bundle)
        {
            var removeList = new List<ITraceDetails>();

            foreach (var thread in bundle.ThreadTraces)
            {
                // Calls flagged Removed are ignored, so a thread with two calls, one of them
                // removed, still counts as having exactly one.
                var calls = thread.Calls.Where(c => c.Removed == false).ToList();

                if (calls.Count != 1)
                {
                    continue;
                }

                var methodCall = calls[0] as ProfiledMethodCall;
                if (methodCall == null || methodCall.Source != MethodCallSource.Unknown)
                {
                    continue;
                }

                removeList.Add(thread);
                foreach (var trace in bundle.Traces)
                {
                    // The matches are copied with ToList first, because Calls is changed inside
                    // this loop.
                    foreach (var threadCall in trace.Calls.OfType<ProfiledThreadCall>()
                                                           .Where(p => p.ThreadId == thread.ThreadId)
                                                           .ToList())
                    {
                        trace.Calls.Remove(threadCall);
                    }
                }
            }

            // Thread traces are removed only after the loop, because ThreadTraces is enumerated
            // above.
            foreach (var remove in removeList)
            {
                bundle.ThreadTraces.Remove(remove);
            }

            return null;
        }
    }
}
