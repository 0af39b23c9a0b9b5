/*
 * Post-processing worker whose output is the transformed bundle itself. It takes its transformer
 * groups and filters from the provider matched to each bundle. Source files are never written,
 * whatever the configuration says. Before the shared pipeline runs, IIS bundles whose primary
 * trace has exactly one call are rejected.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Queue;
using Mindscape.SyroRia.Trace.Filters;
using Mindscape.SyroRia.Transformers;
using System.Collections.Generic;
using System.Threading;

namespace Mindscape.SyroRia.Trace.PostProcess
{
    public class PostProcessingWorker : BundleProcessingWorker<DetailsBundle>
    {
        public PostProcessingWorker(IProcessingQueue<DetailsBundle> inputQueue, 
            IProcessingQueue<DetailsBundle> outputQueue,
            IAgentLogger logger, 
            IAgentConfiguration agentConfiguration, 
            CancellationToken cancellationToken)
            : base(inputQueue, outputQueue, logger, agentConfiguration, cancellationToken)
        {
        }

        protected override bool WriteSourceFiles => false;

        protected override IEnumerable<List<ITraceTransformer>> GetTransformerGroups(DetailsBundle bundle)
        {
            // Provider lookup throws when no provider matches; the base worker then logs the error
            // and drops the bundle.
            return GetTransformerProvider(bundle).PostProcessingTransformers;
        }

        protected override IEnumerable<IBundleFilter> GetFilters(DetailsBundle bundle)
        {
            return GetTransformerProvider(bundle).PostProcessingFilters;
        }

        protected override DetailsBundle ConvertToOutputType(PostProcessingBundleContext context)
        {
            return context.Bundle;
        }

        internal override PostProcessingBundleContext PostProcess(DetailsBundle trace)
        {
            if (trace == null)
            {
                return null;
            }

            // For an IIS trace whose only call is a method call, Class::Method is logged, or the
            // raw function id if no method info is found. For a thread call, its thread id and
            // source method are logged. Any other call type logs an empty frame.
            if (trace.ProcessType == ProcessType.IIS && trace.PrimaryTrace.Calls.Count == 1)
            {
                string sourceMethod = null;
                var call = trace.PrimaryTrace.Calls[0];
                var methodCall = call as ProfiledMethodCall;
                if (methodCall != null)
                {
                    var info = trace.PrimaryTrace.FindMethodInfo(methodCall.FunctionId);
                    if (info == null)
                    {
                        sourceMethod = methodCall.FunctionId.ToString();
                    }
                    else
                    {
                        sourceMethod = info.ClassName + "::" + info.MethodName;
                    }
                }
                var threadCall = call as ProfiledThreadCall;
                if (threadCall != null)
                {
                    sourceMethod = string.Format("Thread {0}, source method {1}", threadCall.ThreadId, threadCall.SourceMethod);
                }
                Logger.LogDebug("Rejecting trace due to IIS scoping requirements not being met, top level frame was: " + sourceMethod);
                // Returning null leaves the bundle out of PostProcessed and off the output queue.
                return null;
            }

            return base.PostProcess(trace);
        }
    }
}
