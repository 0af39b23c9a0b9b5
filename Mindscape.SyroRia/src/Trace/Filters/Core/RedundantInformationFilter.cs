using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Filters.Core
{
	/// <summary>
	/// The RedundantInformationFilter will remove all unreferenced data. For example.
	/// All ProfiledQueryInfoin trace.Queries that isn't referenced in any ProfiledQueryCall will
	/// be removed.
	/// 
	/// ProfiledMethodInfo.........Target ProfiledMethodCall.FunctionId
	/// ProfiledQueryInfo..........Target ProfiledQueryCall.QueryId
	/// ProfiledExternalCallInfo...Target ProfiledExternalCall.CallId
	/// ProfiledExceptionDetails...Target ProfiledExceptionCall.ExceptionId
	/// </summary>
    public class RedundantInformationFilter : TraceFilterBase, ITraceFilter
    {
		/// <summary>
		/// Returns the friendly name of the filter.
		/// </summary>
        public string Name { get { return "Remove Redundant info (MethodInfo, QueryInfo, etc)"; } }

		/// <summary>
		/// A call to the Filter will alter the given ITraceDetails by removing redundant information.
		/// </summary>
		/// <param name="trace">An ITraceDetails to Filter</param>
		/// <returns>Always returns null</returns>        
		public override IFilterResult Accept(ITraceDetails trace)
        {
			// Build lists of all current IDs currently in use.
            var allFunctionIds = trace.Calls
                .OfType<ProfiledMethodCall>()
                .Select(c => c.FunctionId)
                .ToList();

            // Ids are gathered from the calls that remain, so this filter should run after any
            // filter that removes calls.
            var allQueryIds = trace.Calls
                .OfType<ProfiledQueryCall>()
                .Select(c => c.QueryId)
                .ToList();

            // Lists are searched with Contains, so each detail check costs time linear in the
            // number of calls.
            var allExternalCallIds = trace.Calls
                .OfType<ProfiledExternalCall>()
                .Select(c => c.CallId)
                .ToList();

            // Exception details are kept only if some remaining exception call still refers to
            // them.
            var allExceptionIds = trace.Calls
                .OfType<ProfiledExceptionCall>()
                .Select(c => c.ExceptionId)
                .ToList();			

			// Delete all Methods with IDs not referenced anywhere else
            foreach (var c in trace.Methods.Where(x => !allFunctionIds.Contains(x.FunctionId)).ToArray())
            {
                // Each sequence is copied with ToArray before removal so the collection is not
                // changed while it is enumerated.
                trace.Methods.Remove(c);
            }

			// Delete all Queries with IDs not referenced anywhere else
            foreach (var c in trace.Queries.Where(x => !allQueryIds.Contains(x.QueryId)).ToArray())
            {
                // A query detail with no matching query call is dropped, for example a QueryId of
                // 7 when no call uses 7.
                trace.Queries.Remove(c);
            }

			// Delete all ExternalCalls with IDs not referenced anywhere else
            foreach (var c in trace.ExternalCalls.Where(x => !allExternalCallIds.Contains(x.CallId)).ToArray())
            {
                // External call details are matched by CallId against the remaining external
                // calls.
                trace.ExternalCalls.Remove(c);
            }				

			// Delete all Exceptions with IDs not referenced anywhere else
            foreach (var c in trace.Exceptions.Where(x => !allExceptionIds.Contains(x.ExceptionId)).ToArray())
            {
                // Exception details left over after InvalidCallFilter removes calls are cleaned up
                // here.
                trace.Exceptions.Remove(c);
            }

            // Always returns null; all of the work is done by changing the trace in place.
            return null;
        }
    }
}
