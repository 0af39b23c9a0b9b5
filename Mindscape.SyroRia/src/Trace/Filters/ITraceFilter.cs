/*
 * Same shape as IBundleFilter, but Accept takes one ITraceDetails instead of a DetailsBundle.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Filters
{
    public interface ITraceFilter
    {
        string Name { get; }
        bool SaveDebugOutputOnFailure { get; }
        IFilterResult Accept(ITraceDetails trace);
    }
}
