using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Filters.Core
{
    /// <summary>
    /// The InvalidCallFilter will remove all invalid calls. Valid exception calls have a ProfiledExceptionCall.ExceptionId != -1;
    /// invalid calls are removed and will not be shown. 
    /// </summary>
    public class InvalidCallFilter : TraceFilterBase, ITraceFilter
    {
        /// <summary>
        /// Returns the friendly name of the filter.
        /// </summary>
        public string Name
        {
            get { return "Remove Invalid Calls"; }
        }

        /// <summary>
        /// A call to the Filter will alter the given ITraceDetails by removing invalid calls.
        /// </summary>
        /// <param name="trace">An ITraceDetails to Filter</param>
        /// <returns>Always returns null</returns>
        public override IFilterResult Accept(ITraceDetails trace)
        {
            // The matches are copied with ToList first because removing from trace.Calls while
            // enumerating it directly would break the enumeration.
            foreach (var exceptionCall in trace.Calls.OfType<ProfiledExceptionCall>().ToList() )
            {
                // An ExceptionId of -1 marks an exception call with no details, so it would have
                // nothing to show.
                if(exceptionCall.ExceptionId == -1)
                {
                    trace.Remove(exceptionCall);
                }
            }

            // This filter only changes the trace in place and produces no result of its own.
            return null;
        }
    }
}
