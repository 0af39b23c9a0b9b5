using Mindscape.SyroRia.Queue;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.PostProcess.ThreadCorrelation
{
    /// <summary>
    /// As far as we know nothing interesting needs to be done in NodeJSCorrelationStrategy. If something does crop up, this class can flesh out as required, just until then,
    /// we let NodeJS bundles flow straight through
    /// </summary>
    public class NodeJSCorrelationStrategy : IThreadCorrelationStrategy
    {
        private readonly IProcessingQueue<DetailsBundle> _outputQueue;

        public NodeJSCorrelationStrategy(IProcessingQueue<DetailsBundle> outputQueue)
        {
            _outputQueue = outputQueue;
        }

        public bool Handles(DetailsBundle bundle)
        {
            return bundle.ProcessType == ProcessType.NodeJS;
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
