/*
 * Holds the shared state of filter results: a success flag, a reason text and a termination
 * reason, settable only by derived result types.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Filters
{
    public abstract class FilterResultBase
    {
        public bool Success { get; protected set; }

        public string Reason { get; protected set; }

        public TerminationReason TerminationReason { get; protected set; }

        protected FilterResultBase()
        {
        }
    }
}
