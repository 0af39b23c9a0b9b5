/*
 * Worker run through Execute that reports a count of post-processed items and the total processing
 * time in milliseconds.
 */
namespace Mindscape.SyroRia.Trace.PostProcess
{
    public interface IBundleProcessingWorker
    {
        void Execute();
        long PostProcessed { get; }
        long TotalProcessingTimeInMillis { get; }
    }
}
