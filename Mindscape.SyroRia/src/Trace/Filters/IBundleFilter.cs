/*
 * Named filter that accepts or rejects a DetailsBundle by returning an IFilterResult, with a
 * per-filter SaveDebugOutputOnFailure flag.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Filters
{
    public interface IBundleFilter
    {
        string Name { get; }
        bool SaveDebugOutputOnFailure { get; }

        IFilterResult Accept(DetailsBundle bundle);
    }
}
