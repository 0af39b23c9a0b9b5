/*
 * Applies tags to an ITraceDetails; TagTrace returns nothing.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace
{
    public interface ITraceTagger
    {
        void TagTrace(ITraceDetails trace);
    }
}
