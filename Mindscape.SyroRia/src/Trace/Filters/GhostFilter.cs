/*
 * Fails any trace that is a GhostTraceDetails and returns null for every other trace, which
 * TraceFilterBase treats as a pass.
 */
using Mindscape.SyroRia.Model.Binary;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Filters
{
    public class GhostFilter : TraceFilterBase, IBundleFilter
    {
        public string Name
        {
            get { return "Ghost in the shell"; }
        }

        public override IFilterResult Accept(ITraceDetails trace)
        {
            if (trace is GhostTraceDetails)
            {
                return new FilterFailureResult("Trace was a ghost in a shell");
            }

            return null;
        }
    }
}
