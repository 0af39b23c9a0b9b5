/*
 * Settable snapshot of queue lengths; the three int lengths have internal setters, so only code in
 * the same assembly can assign them, while the long ones are public.
 */
namespace Mindscape.SyroRia.Statistics
{
    public class QueueStatistics
    {
        public long ProcessingQueueLength { get; set; }
        public int ThreadDetectionQueueLength { get; internal set; }
        public int ThreadCorrelationQueueLength { get; internal set; }
        public long PostProcessingQueueLength { get; set; }
        public int SamplingQueueLength { get; internal set; }
        public long BatchQueueLength { get; set; }
    }
}
