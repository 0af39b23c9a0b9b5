/*
 * Runs a loop that takes detail bundles off an input queue, passes each through groups of trace
 * transformers, applies filters, and puts accepted results on an output queue in a form chosen by
 * a subclass. Subclasses supply the transformer groups, the filters and the output conversion.
 * Each group runs over the primary trace and then every thread trace, and one
 * PostProcessingBundleContext is shared across the whole bundle. The processed count and total
 * processing time are kept in plain fields, and a run slower than three seconds is logged as an
 * issue with queue statistics attached.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Queue;
using Mindscape.SyroRia.Trace.Filters;
using Mindscape.SyroRia.Trace.PostProcess.TransformerProviders;
using Mindscape.SyroRia.Transformers;
using Mindscape.SyroRia.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Mindscape.SyroRia.Trace.PostProcess
{
    public abstract class BundleProcessingWorker<TOut> : IBundleProcessingWorker
    {
        private const int WARNING_THRESHOLD_IN_MILLIS = 3000;
        protected readonly IAgentLogger Logger;
        private readonly IProcessingQueue<DetailsBundle> _inputQueue;
        private readonly CancellationToken _cancellationToken;
        private readonly IProcessingQueue<TOut> _outputQueue;
        /// <summary>
        /// Order matters: GetTransformerProvider returns the first provider whose Handles accepts
        /// the bundle, so the NodeJS, Ruby and .NET providers are tried in that order.
        /// </summary>
        private readonly List<ITransformerProvider> _transformerProviders = new List<ITransformerProvider>();
        private readonly IAgentConfiguration _agentConfiguration;
        private readonly string _debugFolder;
        private long _postProcessed;
        private long _totalProcessingTimeInMillis;

        protected abstract IEnumerable<List<ITraceTransformer>> GetTransformerGroups(DetailsBundle bundle);
        protected abstract IEnumerable<IBundleFilter> GetFilters(DetailsBundle bundle);
        protected abstract TOut ConvertToOutputType(PostProcessingBundleContext context);

        protected virtual bool WriteSourceFiles => _agentConfiguration.WriteSourceFiles;
        public long PostProcessed => _postProcessed;
        public long TotalProcessingTimeInMillis => _totalProcessingTimeInMillis;
        protected virtual string ProcessorLogName => "Post processing";

        protected BundleProcessingWorker(IProcessingQueue<DetailsBundle> inputQueue, 
            IProcessingQueue<TOut> outputQueue,
            IAgentLogger logger,
            IAgentConfiguration agentConfiguration,
            CancellationToken cancellationToken)
        {
            Logger = logger;
            _inputQueue = inputQueue;
            _outputQueue = outputQueue;
            _agentConfiguration = agentConfiguration;
            _cancellationToken = cancellationToken;
            _debugFolder = agentConfiguration.TraceFolder;

            _transformerProviders.Add(new NodeJSTransformerProvider());
            _transformerProviders.Add(new RubyTransformerProvider());
            _transformerProviders.Add(new DotNetTransformerProvider(Logger));
        }

        protected ITransformerProvider GetTransformerProvider(DetailsBundle bundle) {
            foreach (var provider in _transformerProviders) {
                if (provider.Handles(bundle)) {
                    return provider;
                }
            }
            // Called from subclass hooks inside ExecuteOnce's try block, so this exception is
            // logged there and the bundle is dropped.
            throw new InvalidOperationException(string.Format("A transformer provider was not found for bundle {0} with process type {1}", bundle.Key, bundle.ProcessType));
        }

        /// <summary>
        /// Loops until cancellation; each pass handles at most one bundle.
        /// </summary>
        public void Execute()
        {
            while (!_cancellationToken.IsCancellationRequested)
            {
                ExecuteOnce();
            }
        }

        /// <summary>
        /// A null dequeue returns at once, but the finally block still waits. Any exception not
        /// handled inside PostProcess is logged here, and that bundle is lost.
        /// </summary>
        internal void ExecuteOnce()
        {
            try
            {
                var trace = _inputQueue.Dequeue();
                if (trace == null) return;

                var stopWatch = new Stopwatch();
                stopWatch.Start();
                var bundleContext = PostProcess(trace);

                stopWatch.Stop();
                // Updated with a plain += and no lock or Interlocked call;
                // TotalProcessingTimeInMillis reads this field.
                _totalProcessingTimeInMillis += stopWatch.ElapsedMilliseconds;

                Logger.Log(trace.Key, LogLevel.Info, $"{ProcessorLogName} for {trace.PrimaryTrace.Key} took {stopWatch.ElapsedMilliseconds}ms");

                // Strictly greater: a 3500 ms run logs an issue with queue length and counters
                // attached, but a run of exactly 3000 ms does not.
                if (stopWatch.ElapsedMilliseconds > WARNING_THRESHOLD_IN_MILLIS)
                {
                    var ex = RuntimeUtils.CreateIssue("Warning: " + ProcessorLogName + " time breached threshold", trace);
                    ex.Data.Add("ElapsedMillis", stopWatch.ElapsedMilliseconds);
                    ex.Data.Add("PostProcessing.QueueLength", _inputQueue.Count);
                    ex.Data.Add("PostProcessing.Processed", _postProcessed);
                    ex.Data.Add("PostProcessing.TotalProcessingTimeInMillis", _totalProcessingTimeInMillis);
                    Logger.LogException(ex);
                }
                stopWatch.Reset();

                // Null means PostProcess rejected the bundle, for example for missing method info,
                // so it is neither counted nor forwarded.
                if (bundleContext != null)
                {
                    // Perform any post-transform filters
                    var accepted = true;
                    var filters = GetFilters(trace);
                    foreach (var filter in filters)
                    {
                        var result = filter.Accept(trace);
                        // A null result counts as acceptance. The first failing filter stops the
                        // loop, and its reason is logged.
                        if (result != null && !result.Success)
                        {
                            Logger.Log(trace.Key, LogLevel.Info, "Discarding trace due to: " + result.Reason + " (" + filter.Name + ")");
                            accepted = false;
                            break;
                        }
                    }

                    // Counts every bundle that got through the transformers, including ones a
                    // filter then discarded.
                    _postProcessed++;

                    if (accepted)
                    {
                        _outputQueue.Enqueue(ConvertToOutputType(bundleContext));
                    }
                }

                trace = null;
                bundleContext = null;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            finally
            {
                // Runs after every attempt, including empty dequeues and failures, so an empty
                // queue does not spin. It returns early once cancellation is signalled.
                _cancellationToken.WaitHandle.WaitOne(1);
            }
        }

        /// <summary>
        /// Builds one context per bundle and applies each non-empty group in order. It returns null
        /// if any call lacks method info or call details. When WriteSourceFiles is set, the finally
        /// block dumps the source snapshot and log even if a transform throws.
        /// </summary>
        internal virtual PostProcessingBundleContext PostProcess(DetailsBundle trace)
        {
            if (trace == null) return null;

            var context = new PostProcessingBundleContext(_debugFolder, trace, Logger, WriteSourceFiles);

            try
            {
                foreach (var group in GetTransformerGroups(trace))
                {
                    if (group.Count == 0) continue;
                    trace = GroupTransform(group, trace, context);
                }

                return context;
            }
            catch (TraceMissingInfoException ex)
            {
                Logger.Log("Rejecting trace due to missing method info: " + ex.Message);
                return null;
            }
            finally
            {
                if (WriteSourceFiles)
                {
                    context.Dump();
                }
            }
        }

        /// <summary>
        /// Replaces the primary trace with the transformed result, then transforms each thread
        /// trace in place, in the same bundle context.
        /// </summary>
        private DetailsBundle GroupTransform(List<ITraceTransformer> group, DetailsBundle trace, PostProcessingBundleContext context)
        {
            trace.SetPrimaryTrace(GroupTransformSingleThreadTrace(group, trace.PrimaryTrace, context));

            foreach (var childTrace in trace.ThreadTraces)
            {
                GroupTransformSingleThreadTrace(group, childTrace, context);
            }
            return trace;
        }

        /// <summary>
        /// Every call is checked before any transformer runs, so no transformer touches this trace
        /// if one call is incomplete. Each call goes to every transformer in the group that handles
        /// it. TraceMissingInfoException propagates and rejects the bundle. Other exceptions are
        /// logged with the call's class, method, ids, arguments and return value, and the loop
        /// moves on to the next transformer.
        /// </summary>
        private ITraceDetails GroupTransformSingleThreadTrace(List<ITraceTransformer> group, ITraceDetails trace, PostProcessingBundleContext bundleContext)
        {
            var context = new TransformerContext(trace, bundleContext);
            var methodPairs = context.GetAll();
            methodPairs.ForEach(c =>
            {
                if (c.MethodInfo == null)
                {
                    throw new TraceMissingInfoException("Calls found with missing method info");
                }
                if (c.Call == null)
                {
                    throw new TraceMissingInfoException("Calls found with missing call details");
                }
            });
            foreach (var methodPair in methodPairs)
            {
                foreach (var transformer in group)
                {
                    if (transformer.Handles(methodPair))
                    {
                        try
                        {
                            transformer.Transform(methodPair, context);
                        }
                        catch (TraceMissingInfoException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            ex.Data["call.MethodInfo.ClassName"] = methodPair.MethodInfo.ClassName;
                            ex.Data["call.MethodInfo.MethodName"] = methodPair.MethodInfo.MethodName;
                            ex.Data["call.Call.Id"] = methodPair.Call.Id;
                            ex.Data["call.Call.InstanceId"] = methodPair.Call.InstanceId;
                            ex.Data["call.Call.Arguments"] = methodPair.Call.Arguments;
                            ex.Data["call.Call.ReturnValue"] = methodPair.Call.ReturnValue;
                            Logger.LogException(ex);
                        }
                    }
                }
            }

            // Runs once, after every transformer in the group has seen every call, rather than
            // while the list is being walked.
            trace.CleanRemovedCalls();
            return trace;
        }

        private void PersistInvalidPayload(DetailsBundle bundle)
        {
            if (string.IsNullOrEmpty(_debugFolder)) return;

            try
            {
                var path = Path.Combine(_debugFolder, bundle.Key.Replace(":", "-") + ".invalid");
                Logger.Log("Persisting output to " + path);
                File.WriteAllBytes(path, bundle.ToBytes());
            }
            catch (IOException ex)
            {
                Logger.LogException(ex);
            }
        }
    }
}
