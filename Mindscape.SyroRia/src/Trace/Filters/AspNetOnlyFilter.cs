/*
 * Rejects short traces made only of ASP.NET methods. A trace with at most five calls and no
 * threading style, whose profiled method calls all map to ASP.NET method names, yields a
 * FilterFailureResult; every other trace yields null.
 */
using System.Linq;
using Mindscape.SyroRia.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Filters
{
    public class AspNetOnlyFilter : TraceFilterBase, IBundleFilter
    {
        public string Name
        {
            get
            {
                return "ASP.NET Only";
            }
        }

        public override IFilterResult Accept(ITraceDetails trace)
        {
            if (trace.Calls.Count > 5)
            {
                return null;
            }

            // Not interested in ending up with all the Asp.Net traces
            if (trace.ThreadingStyle != ThreadingStyle.NotSpecified)
            {
                return null;
            }

            var methodCalls = trace.Calls.OfType<ProfiledMethodCall>();
            if (methodCalls.Count() == 0)
            {
                return null;
            }

            // Each call's FunctionId is looked up through the trace's method info, so one
            // non-ASP.NET method among ASP.NET ones lets the trace pass.
            if (methodCalls.Select(c => trace.FindMethodInfo(c.FunctionId)).All(m => AspNetMethodNames.IsAspNetMethodName(m.MethodName)))
            {
                return new FilterFailureResult("Trace was only ASP.NET");
            }

            return null;
        }
    }
}
