/*
 * Fails a trace with at most two method calls when every method info matching those calls is
 * System.Threading.Thread.Sleep.
 */
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Filters
{
    public class SnowWhiteFilter : TraceFilterBase, IBundleFilter
    {
        public string Name
        {
            get { return "Snow White"; }
        }

        public override IFilterResult Accept(ITraceDetails trace)
        {
            var allFunctionsId = trace.Calls.OfType<ProfiledMethodCall>().Select(c => c.FunctionId).ToList();
            // With no method calls, All over an empty set is true, so such a trace also fails, as
            // does one whose call ids match no method info.
            if (allFunctionsId.Count > 2)
            {
                return null;
            }

            if (trace.Methods.Where(m => allFunctionsId.Contains(m.FunctionId))
                .All(f => f.ClassName == "System.Threading.Thread" && f.MethodName == "Sleep"))
            {
                return new FilterFailureResult("Trace was asleep the entire time");
            }

            return null;
        }
    }
}
