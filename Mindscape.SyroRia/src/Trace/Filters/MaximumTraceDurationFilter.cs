/*
 * Ends a trace once the time since its timestamp, measured against an injected UTC clock, exceeds
 * a limit given in whole minutes. The termination result carries MaximumDurationReached, and its
 * message gives both the limit and the measured duration.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Common.Interfaces.Utilities;

namespace Mindscape.SyroRia.Trace.Filters
{
    public class MaximumTraceDurationFilter : TraceFilterBase, ITraceFilter
    {
        private readonly IDateProvider _dateProvider;
        private readonly TimeSpan _maximumTraceDuration;

        public MaximumTraceDurationFilter(int maximumTraceDurationMinutes, IDateProvider dateProvider)
        {
            _dateProvider = dateProvider;
            _maximumTraceDuration = TimeSpan.FromMinutes(maximumTraceDurationMinutes);
        }

        public string Name
        {
            get { return "Maximum Trace Duration"; }
        }

        public override IFilterResult Accept(ITraceDetails trace)
        {
            var traceDuration = (_dateProvider.UtcNow - trace.Timestamp);
            // The comparison is strict: with a 5 minute limit, a trace exactly 5 minutes old
            // passes and one 5.1 minutes old terminates.
            if (traceDuration > _maximumTraceDuration)
            {
                return new FilterTerminationResult(
                    $"Trace duration is over {_maximumTraceDuration.TotalMinutes} minutes: {traceDuration.TotalMinutes}",
                    TerminationReason.MaximumDurationReached);
            }

            return null;
        }
    }
}
