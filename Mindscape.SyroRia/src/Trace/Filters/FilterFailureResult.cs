/*
 * Result with Success false and the given reason; TerminationReason stays at its default.
 */
namespace Mindscape.SyroRia.Trace.Filters
{
    public class FilterFailureResult : FilterResultBase, IFilterResult
    {
        public FilterFailureResult(string reason)
        {
            Success = false;
            Reason = reason;
        }
    }
}
