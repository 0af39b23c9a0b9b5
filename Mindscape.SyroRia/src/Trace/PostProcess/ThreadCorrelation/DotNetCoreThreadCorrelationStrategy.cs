/*
 * Correlates .NET Core thread traces by keeping each context in one of two lists: primary-thread
 * contexts go to the base class's PrimaryThreadContexts, and all others go to a private secondary
 * list. Before the base correlation runs, each secondary context that shares an async state
 * capture Id with any primary context is merged into that primary and dropped from the secondary
 * list. Secondary contexts with no match stay for later passes until periodic cleanup removes
 * those past their maximum tracking time.
 */
using System.Collections.Generic;
using System.Linq;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Queue;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Common.Interfaces.Utilities;

namespace Mindscape.SyroRia.Trace.PostProcess.ThreadCorrelation
{
    public class DotNetCoreThreadCorrelationStrategy : ThreadCorrelationStrategyBase
    {
        /// <summary>
        /// Lives across calls: filled by SetupContextForCorrelation, drained by matches in
        /// PerformCorrelation and by timeouts in PerformPeriodicCleanup.
        /// </summary>
        private readonly List<ThreadCorrelationContext> _secondaryThreadContexts = new List<ThreadCorrelationContext>();

        public DotNetCoreThreadCorrelationStrategy(IProcessingQueue<DetailsBundle> outputQueue, IAgentLogger logger, IDateProvider dateProvider)
            : base(outputQueue, logger, dateProvider)
        {
        }

        /// <summary>
        /// Only .NET Core bundles. All other process types fall through to other strategies.
        /// </summary>
        public override bool Handles(DetailsBundle bundle)
        {
            return bundle.ProcessType == ProcessType.DotNetCore;
        }

        protected override bool ContainsDataForCorrelation(ThreadCorrelationContext correlationContext)
        {
            // A context is only worth correlating if it holds at least one exit point, entry point
            // or async state capture; if all three are empty, it is not.
            return correlationContext.ThreadExitPoints.Count != 0 ||
                   correlationContext.ThreadEntryPoints.Count != 0 ||
                   correlationContext.AsyncState.Count != 0;
        }

        protected override void SetupContextForCorrelation(ThreadCorrelationContext correlationContext)
        {
            // Routing depends only on the bundle's primary trace flag; a context lands in exactly
            // one of the two lists.
            if (correlationContext.Bundle.PrimaryTrace.IsPrimaryThread)
            {
                PrimaryThreadContexts.Add(correlationContext);
            }
            else
            {
                _secondaryThreadContexts.Add(correlationContext);
            }

            // Exit and entry points are extracted for both primary and secondary contexts.
            ExtractThreadExitAndEntryPoints(correlationContext);
        }

        protected override void PerformCorrelation()
        {
            // Dotnet Core version of the strategy correlates DI bundles into main request bundles separately,
            // so we need to call it here.
            foreach (var secondaryContext in _secondaryThreadContexts.ToArray())
            {
                // Breaking from the inner loop alone cannot stop the outer loop, so this flag
                // carries the match out to both loops and to the removal below.
                bool found = false;
                // The first capture whose Id appears in any primary wins. For example, a secondary
                // with captures A and B and a primary holding only B is merged on B.
                foreach (AsyncStateCapture asyncStateCapture in secondaryContext.AsyncState)
                {
                    foreach (var primaryContext in PrimaryThreadContexts)
                    {
                        // This linear scan makes the cost roughly secondary captures × primaries ×
                        // primary captures.
                        if (primaryContext.AsyncState.Any(x => x.Id == asyncStateCapture.Id))
                        {
                            secondaryContext.MergeInto(primaryContext);
                            // Both loops break right after this, so the secondary's AsyncState is
                            // not enumerated again after Clear.
                            secondaryContext.Clear();

                            found = true;
                            break;
                        }
                    }

                    if (found)
                    {
                        break;
                    }
                }

                if (found)
                {
                    // Removing entries is allowed here because the outer loop walks a ToArray
                    // snapshot; changing a List while enumerating it directly throws
                    // InvalidOperationException.
                    _secondaryThreadContexts.Remove(secondaryContext);
                }
            }

            // Runs after the merge pass, so merged data is already in the primary contexts.
            base.PerformCorrelation();
        }

        public override void PerformPeriodicCleanup()
        {
            base.PerformPeriodicCleanup();
            
            // Also check the additional secondary context collection for long idle threads
            foreach (ThreadCorrelationContext correlationContext in _secondaryThreadContexts.ToArray())
            {
                // Expired secondaries are only dropped from the list here; nothing is enqueued for
                // them.
                if (correlationContext.IsPastMaximumTrackingTime())
                {
                    _secondaryThreadContexts.Remove(correlationContext);
                }
            }
        }
    }
}
