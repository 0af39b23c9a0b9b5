/*
 * Trace tagger that does nothing: TagTrace leaves each trace unchanged.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace
{
    internal class NullTraceTagger : ITraceTagger
    {
        public void TagTrace(ITraceDetails trace)
        {

        }
    }
}
