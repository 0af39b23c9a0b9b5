using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Utilities;

namespace Mindscape.SyroRia.Trace.Filters
{
    /// <summary>
    /// Rejects non-background traces shorter than the threshold, which is given in microseconds.
    /// </summary>
    public class MinimumDurationFilter : TraceFilterBase, IBundleFilter
    {
        private readonly long _threshold;

        public MinimumDurationFilter(long threshold)
        {
            _threshold = threshold;
        }

        public string Name
        {
            get { return "Minimum Duration"; }
        }

        public override IFilterResult Accept(ITraceDetails trace)
        {
            // If the trace is a background trace, we don't want to limit it from being stored
            if (trace.ThreadType == TraceThreadType.Child)
            {
                return null;
            }

            // For request traces, the duration value of the trace will already have been set.
            // For background threads, the duration may use the entry point duration instead
            var measuredDuration = trace.Duration > 0 ? trace.Duration : trace.EntryPoint.Duration;
            // The raw duration is converted before comparing, since the threshold is held in
            // microseconds.
            var duration = TimeUtils.ConvertToMicroseconds(measuredDuration);
            // A duration equal to the threshold is kept.
            if (duration < _threshold)
            {
                return new FilterFailureResult(
                    $"Duration {duration} micros is below threshold {_threshold} micros");
            }

            return null;
        }
    }
}
