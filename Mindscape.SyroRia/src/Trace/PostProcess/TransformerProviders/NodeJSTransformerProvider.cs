using Mindscape.SyroRia.Transformers;
using Mindscape.SyroRia.Transformers.Aggregation;
using Mindscape.SyroRia.Transformers.Fillers;
using Mindscape.SyroRia.Trace.Filters;
using Mindscape.Elrolix.APM.Messages.Binary;
using System.Collections.Generic;

namespace Mindscape.SyroRia.Trace.PostProcess.TransformerProviders
{
    /// <summary>
    /// Node.js bundles only get duration filling and repeated-call merging. No runtime-specific
    /// enrichment or frame cleanup is applied.
    /// </summary>
    public class NodeJSTransformerProvider : ITransformerProvider
    {
        private readonly List<ITraceTransformer>[] _postProcessingTransformerGroups = new List<ITraceTransformer>[]
        {
            new List<ITraceTransformer>
            {
                // Fills durations before repeated calls are combined, so the merged frames carry
                // the filled-in durations.
                new TerminatedThreadDurationFiller(),
                new CombineRepeatingMethodCalls(),
            }
        };

        /// <summary>
        /// A subset of the .NET filters, without SnowWhite, ThreadIdleLoop and AspNetOnly, in the
        /// same cheapest-first order.
        /// </summary>
        private readonly List<IBundleFilter> _postProcessingFilters = new List<IBundleFilter>
        {
            // Filtering is done in order of given, from cheapest calculation to most expensive calculation
            new RedundantInformationFilter(),
            new StaticResourceWebFilter(),
            new NoUserMethodsFilter(),
            new InvalidCallFilter(),
            new EmptyThreadFilter()
        };

        private readonly List<IBundleFilter> _threadCorrelationFilters = new List<IBundleFilter>
        {
            // Filtering is done in order of given, from cheapest calculation to most expensive calculation
            new GhostFilter(), // Lacking and expected return data means a ghost stack and can be removed
        };

        public bool Handles(DetailsBundle bundle)
        {
            return bundle.ProcessType == ProcessType.NodeJS;
        }

        public List<ITraceTransformer>[] PostProcessingTransformers
        {
            get { return _postProcessingTransformerGroups; }
        }

        public List<IBundleFilter> PostProcessingFilters
        {
            get { return _postProcessingFilters; }
        }

        public List<ITraceTransformer>[] ThreadCorrelationTransformers
        {
            // A new empty array on each call, so no correlation transformers run for Node.js,
            // while the ghost filter still applies.
            get { return new List<ITraceTransformer>[0]; }
        }

        public List<IBundleFilter> ThreadCorrelationFilters
        {
            get { return _threadCorrelationFilters; }
        }
    }
}
