/*
 * Two stages of trace post-processing. ThreadDetectionWorker runs the thread-correlation
 * transformers and filters chosen for each bundle and passes the resulting
 * PostProcessingBundleContext on unchanged. ThreadCorrelationWorker loops over a queue of those
 * contexts and hands each to the first strategy whose Handles accepts its bundle. Every strategy
 * writes to one shared output queue of bundles. A timer runs every strategy's periodic cleanup
 * once a minute while the loop runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Queue;
using Mindscape.SyroRia.Trace.Filters;
using Mindscape.SyroRia.Trace.PostProcess.ThreadCorrelation;
using Mindscape.SyroRia.Transformers;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Common.Interfaces.Utilities;

namespace Mindscape.SyroRia.Trace.PostProcess
{
    public class ThreadCorrelationWorker : IThreadCorrelationWorker
    {
        private readonly IProcessingQueue<PostProcessingBundleContext> _inputQueue;

        private readonly CancellationToken _cancellationToken;
        private readonly IAgentLogger _logger;

        /// <summary>
        /// Order matters: DetermineStrategyAndProcess uses the first match, so
        /// DotNetCoreThreadCorrelationStrategy is asked before DotNetThreadCorrelationStrategy.
        /// </summary>
        private readonly List<IThreadCorrelationStrategy> _strategies = new List<IThreadCorrelationStrategy>();

        public ThreadCorrelationWorker(IProcessingQueue<PostProcessingBundleContext> inputQueue, IProcessingQueue<DetailsBundle> outputQueue, IAgentLogger logger, IDateProvider dateProvider, CancellationToken cancellationToken)
        {
            _inputQueue = inputQueue;
            _logger = logger;
            _cancellationToken = cancellationToken;
            // All four strategies write to the same outputQueue; only the two .NET ones get the
            // logger and date provider.
            DotNetCoreThreadCorrelationStrategy netCoreStrategy = new DotNetCoreThreadCorrelationStrategy(outputQueue, logger, dateProvider);
            _strategies.Add(netCoreStrategy);
            _strategies.Add(new RubyCorrelationStrategy(outputQueue));
            _strategies.Add(new NodeJSCorrelationStrategy(outputQueue));
            DotNetThreadCorrelationStrategy netFxStrategy = new DotNetThreadCorrelationStrategy(outputQueue, logger, dateProvider);
            _strategies.Add(netFxStrategy);
        }

        public void Execute()
        {
            // First cleanup runs one minute after Execute starts, then every minute on a timer
            // thread, independently of the dequeue loop.
            Timer timer = new Timer(x =>
                                      {
                                          PerformStrategyPeriodicCleanup();
                                      }, null,
                                    TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));

            // Cancellation is checked only at the top of each pass.
            while (_cancellationToken.IsCancellationRequested == false)
            {
                try
                {
                    // A null item means nothing was taken; continue still passes through finally,
                    // so the loop sleeps 1 ms before trying again.
                    var nextItem = _inputQueue.Dequeue();
                    if (nextItem == null)
                    {
                        continue;
                    }

                    DetermineStrategyAndProcess(nextItem);
                }
                catch (Exception e)
                {
                    // Any failure, including a context no strategy handles, is logged and the loop
                    // moves on to the next item.
                    _logger.LogException(e);
                }
                finally
                {
                    Thread.Sleep(1);
                }
            }

            // Stops periodic cleanup once cancellation ends the loop.
            timer.Dispose();
        }

        private void DetermineStrategyAndProcess(PostProcessingBundleContext postProcessingContext)
        {
            // First throws InvalidOperationException when no strategy handles the bundle; Execute
            // catches and logs it, and the context is not processed.
            _strategies.First(s => s.Handles(postProcessingContext.Bundle)).Process(postProcessingContext);
        }

        private void PerformStrategyPeriodicCleanup()
        {
            try
            {
                // ForEach stops at the first strategy that throws, so later strategies skip
                // cleanup for that tick; catching here keeps the exception inside the timer
                // callback.
                _strategies.ForEach(s => s.PerformPeriodicCleanup());
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
        }

        internal void FlushAll()
        {
            // Unlike periodic cleanup, exceptions are not caught here: a failing strategy's
            // exception reaches the caller and later strategies are not flushed.
            _strategies.ForEach(s => s.FlushAll());
        }
    }

    public class ThreadDetectionWorker : BundleProcessingWorker<PostProcessingBundleContext>
    {
        protected override string ProcessorLogName => "Thread detection";

        public ThreadDetectionWorker(IProcessingQueue<DetailsBundle> inputQueue, IProcessingQueue<PostProcessingBundleContext> outputQueue, IAgentLogger logger, IAgentConfiguration agentConfiguration, CancellationToken cancellationToken)
            : base(inputQueue, outputQueue, logger, agentConfiguration, cancellationToken)
        {
        }

        protected override IEnumerable<List<ITraceTransformer>> GetTransformerGroups(DetailsBundle bundle)
        {
            return GetTransformerProvider(bundle).ThreadCorrelationTransformers;
        }

        protected override IEnumerable<IBundleFilter> GetFilters(DetailsBundle bundle)
        {
            return GetTransformerProvider(bundle).ThreadCorrelationFilters;
        }

        /// <summary>
        /// Identity conversion: the context is returned unchanged as the output item.
        /// </summary>
        protected override PostProcessingBundleContext ConvertToOutputType(PostProcessingBundleContext context)
        {
            return context;
        }
    }
}
