/*
 * Stops a trace whose call list has grown past a configured count, returning a termination result
 * tagged MaximumCallCountReached rather than a plain failure, and returns null at or below the
 * limit.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Filters
{
    public class MaximumCallCountFilter : TraceFilterBase, ITraceFilter
    {
        private readonly int _maximumCallCount;

        public MaximumCallCountFilter(int maximumCallCount)
        {
            _maximumCallCount = maximumCallCount;
        }

        public string Name
        {
            get { return "Maximum Call Count"; }
        }

        public override IFilterResult Accept(ITraceDetails trace)
        {
            // The comparison is strict: with a limit of 100, 100 calls pass and 101 terminate.
            if (trace.Calls.Count > _maximumCallCount)
            {
                return new FilterTerminationResult($"Call count is above {_maximumCallCount}: {trace.Calls.Count}",
                                                   TerminationReason.MaximumCallCountReached);
            }

            return null;
        }
    }
}
