/*
 * Trims the trace's method, query, external call and exception info lists down to the entries
 * whose ids appear among the trace's own calls, changing the trace in place. It never fails a
 * trace and always returns null, so it is used only for this side effect.
 */
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Filters
{
    public class RedundantInformationFilter : TraceFilterBase, IBundleFilter
    {
        public string Name
        {
            get { return "Remove Redundant info (MethodInfo, QueryInfo, etc)"; }
        }

        public override IFilterResult Accept(ITraceDetails trace)
        {
            // Each id list is built once from the calls of one kind, and each info list is then
            // checked against it.
            var allFunctionIds = trace.Calls.OfType<ProfiledMethodCall>().Select(c => c.FunctionId).ToList();
            var allQueryIds = trace.Calls.OfType<ProfiledQueryCall>().Select(c => c.QueryId).ToList();
            var allExternalCallIds = trace.Calls.OfType<ProfiledExternalCall>().Select(c => c.CallId).ToList();
            var allExceptionIds = trace.Calls.OfType<ProfiledExceptionCall>().Select(c => c.ExceptionId).ToList();

            // ToArray takes a snapshot of the entries to drop before any removal, because removing
            // from a collection while a query over it is still being enumerated could break that
            // enumeration.
            foreach (var method in trace.Methods.Where(x => !allFunctionIds.Contains(x.FunctionId)).ToArray())
            {
                trace.Methods.Remove(method);
            }

            foreach (var query in trace.Queries.Where(x => !allQueryIds.Contains(x.QueryId)).ToArray())
            {
                trace.Queries.Remove(query);
            }

            foreach (var externalCall in trace.ExternalCalls.Where(x => !allExternalCallIds.Contains(x.CallId)).ToArray())
            {
                trace.ExternalCalls.Remove(externalCall);
            }

            foreach (var exception in trace.Exceptions.Where(x => !allExceptionIds.Contains(x.ExceptionId)).ToArray())
            {
                trace.Exceptions.Remove(exception);
            }

            return null;
        }
    }
}
