using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Queue;
using Mindscape.SyroRia.Trace.PostProcess.TransformerProviders;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Common.Interfaces.Utilities;

namespace Mindscape.SyroRia.Trace.PostProcess.ThreadCorrelation
{
    /// <summary>
    /// This is actually the .NET Framework version of the correlation strategy.
    /// Our grammatical standards differ.
    /// </summary>
    public class DotNetThreadCorrelationStrategy : ThreadCorrelationStrategyBase
    {
        public DotNetThreadCorrelationStrategy(IProcessingQueue<DetailsBundle> outputQueue, IAgentLogger logger, IDateProvider dateProvider)
            : base(outputQueue, logger, dateProvider)
        {
        }

        /// <summary>
        /// Always true, so it must be consulted after the more specific strategies, or it would
        /// take every bundle.
        /// </summary>
        public override bool Handles(DetailsBundle bundle)
        {
            // This is the catch all correlation strategy
            return true;
        }
    }
}
