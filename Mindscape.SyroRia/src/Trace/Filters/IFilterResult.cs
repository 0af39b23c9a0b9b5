/*
 * Outcome of a filter's Accept: a success flag, a reason string and a TerminationReason value.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Filters
{
    public interface IFilterResult
    {
        bool Success { get; }
        string Reason { get; }
        TerminationReason TerminationReason { get; }
    }
}
