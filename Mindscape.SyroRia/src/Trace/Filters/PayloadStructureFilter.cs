/*
 * Fails a trace that is null or has no entry point, and overrides SaveDebugOutputOnFailure to true
 * so that debug output is requested when this filter fails.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Filters
{
    public class PayloadStructureFilter : TraceFilterBase, IBundleFilter
    {
        public string Name
        {
            get { return "Payload Structure"; }
        }

        public override bool SaveDebugOutputOnFailure
        {
            get { return true; }
        }

        public override IFilterResult Accept(ITraceDetails trace)
        {
            // Checked first so that reading EntryPoint cannot throw.
            if (trace == null)
            {
                return new FilterFailureResult("Trace is null");
            }

            if (trace.EntryPoint == null)
            {
                return new FilterFailureResult("EntryPoint is null");
            }

            return null;
        }
    }
}
