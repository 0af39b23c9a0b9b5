using Mindscape.SyroRia.Queue;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.PostProcess.ThreadCorrelation
{
    /// <summary>
    /// As far as we know nothing interesting needs to be done in RubyCorrelationStrategy. If something does crop up, this class can flesh out as required, just until then,
    /// we let Ruby bundles flow straight through
    /// </summary>
    public class RubyCorrelationStrategy : IThreadCorrelationStrategy
    {
        private readonly IProcessingQueue<DetailsBundle> _outputQueue;

        public RubyCorrelationStrategy(IProcessingQueue<DetailsBundle> outputQueue)
        {
            _outputQueue = outputQueue;
        }

        public bool Handles(DetailsBundle bundle)
        {
            return bundle.ProcessType == ProcessType.Ruby;
        }

        public void Process(PostProcessingBundleContext postProcessingContext)
        {
            // Forwarded at once, with no waiting for other threads of the same request.
            _outputQueue.Enqueue(postProcessingContext.Bundle);
        }

        public void PerformPeriodicCleanup()
        {
        }

        public void FlushAll()
        {
        }
    }
}
