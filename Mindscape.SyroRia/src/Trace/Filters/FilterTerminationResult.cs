/*
 * Failed filter result that also carries a TerminationReason, unlike FilterFailureResult, which
 * leaves that property at its default.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Filters
{
    public class FilterTerminationResult : FilterResultBase, IFilterResult
    {
        public FilterTerminationResult(string reason, TerminationReason terminationReason)
        {
            Success = false;
            Reason = reason;
            TerminationReason = terminationReason;
        }
    }
}
