/*
 * Removes from the trace, through trace.Remove, every ProfiledExceptionCall whose ExceptionId is
 * -1, and always returns null.
 */
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Filters
{
    public class InvalidCallFilter : TraceFilterBase, IBundleFilter
    {
        public string Name
        {
            get
            {
                return "Remove Invalid Calls";
            }
        }

        public override IFilterResult Accept(ITraceDetails trace)
        {
            // The calls are copied with ToList so that the trace can be changed while looping.
            foreach (var call in trace.Calls.OfType<ProfiledExceptionCall>().ToList())
            {
                if (call.ExceptionId == -1)
                {
                    trace.Remove(call);
                }
            }

            return null;
        }
    }
}
