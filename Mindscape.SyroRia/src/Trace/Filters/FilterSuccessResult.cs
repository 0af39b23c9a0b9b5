/*
 * Successful filter result; the parameterless form uses an empty reason, and TerminationReason
 * keeps its default.
 */
namespace Mindscape.SyroRia.Trace.Filters
{
    public class FilterSuccessResult : FilterResultBase, IFilterResult
    {
        public FilterSuccessResult()
            : this(string.Empty)
        {
        }

        public FilterSuccessResult(string reason)
        {
            Success = true;
            Reason = reason;
        }
    }
}
