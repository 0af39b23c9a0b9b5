/*
 * Fails small traces that show no user code. A trace passes if it has external calls, a threading
 * style other than NotSpecified, any query call, or an HTTP URL. Otherwise it fails only when it
 * has at most five method calls and none of them come from user code.
 */
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Filters
{
    public class NoUserMethodsFilter : TraceFilterBase, IBundleFilter
    {
        private const int MinimumCallLimit = 5;

        public string Name
        {
            get { return "No User Methods"; }
        }

        public override IFilterResult Accept(ITraceDetails trace)
        {
            if (trace.ExternalCalls.Count > 0)
            {
                return null;
            }

            if (trace.ThreadingStyle != ThreadingStyle.NotSpecified)
            {
                return null;
            }

            var anyQueries = trace.Calls.OfType<ProfiledQueryCall>().Any();
            if (anyQueries)
            {
                return null;
            }

            var httpTrace = trace as HttpTraceDetails;
            if (httpTrace != null && !string.IsNullOrEmpty(httpTrace.Url))
            {
                return null;
            }

            var methodCalls = trace.Calls.OfType<ProfiledMethodCall>().ToList();
            // For example, four framework method calls fail, while six calls pass whatever their
            // source.
            if (methodCalls.Count <= MinimumCallLimit &&
                !methodCalls.Any(c => c.Source == MethodCallSource.UserCode))
            {
                return new FilterFailureResult("No user-code method calls present in trace");
            }

            return null;
        }
    }
}
