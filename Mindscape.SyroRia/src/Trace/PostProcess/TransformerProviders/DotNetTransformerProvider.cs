/*
 * Supplies the filter and transformer pipelines for .NET bundles at two stages: thread correlation
 * and post-processing. Each stage has an ordered list of filters and an array of transformer
 * groups, and each group is itself an ordered list. One instance of each filter and transformer is
 * created per provider, and the same instances serve every bundle it handles. The post-processing
 * groups are built in the constructor rather than in a field initializer because one transformer
 * takes the logger, and a C# field initializer cannot read the instance field _logger.
 */
using Mindscape.SyroRia.Transformers;
using Mindscape.SyroRia.Transformers.Aggregation;
using Mindscape.SyroRia.Trace.Filters;
using Mindscape.Elrolix.APM.Messages.Binary;
using System.Collections.Generic;
using System.Linq;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Transformers.AspNet;
using Mindscape.SyroRia.Transformers.AspNetCore;
using Mindscape.SyroRia.Transformers.AspNetCore.HttpDetails;
using Mindscape.SyroRia.Transformers.AspNetCore.UriBuilders;
using Mindscape.SyroRia.Transformers.Cleaners;
using Mindscape.SyroRia.Transformers.Correlation;
using Mindscape.SyroRia.Transformers.Correlation.ThreadEntry;
using Mindscape.SyroRia.Transformers.Correlation.ThreadExit;
using Mindscape.SyroRia.Transformers.Database;
using Mindscape.SyroRia.Transformers.Fillers;
using Mindscape.SyroRia.Transformers.KnownLibraries;
using Mindscape.SyroRia.Transformers.Services;
using Mindscape.SyroRia.Transformers.System;
using AspNet = Mindscape.SyroRia.Transformers.AspNet;
using AspNetCore = Mindscape.SyroRia.Transformers.AspNetCore;

namespace Mindscape.SyroRia.Trace.PostProcess.TransformerProviders
{
    public class DotNetTransformerProvider : ITransformerProvider
    {
        private readonly IAgentLogger _logger;

        /// <summary>
        /// The same filter objects are reused for every bundle, so any state a filter keeps carries
        /// over between bundles.
        /// </summary>
        private readonly List<IBundleFilter> _postProcessingFilters = new List<IBundleFilter>
        {
            // Filtering is done in order of given, from cheapest calculation to most expensive calculation
            new RedundantInformationFilter(),
            new SnowWhiteFilter(),
            new StaticResourceWebFilter(),
            new ThreadIdleLoopFilter(),
            new NoUserMethodsFilter(),
            new AspNetOnlyFilter(),
            new InvalidCallFilter(),
            new EmptyThreadFilter()
        };

        /// <summary>
        /// This field is not readonly because InitTransformerGroups assigns it after construction
        /// begins; it is null until that call runs.
        /// </summary>
        private List<ITraceTransformer>[] _postProcessingTransformerGroups;

        /// <summary>
        /// Three groups: the first reparents and combines tail calls, the second performs the
        /// entry, exit and async correlation and picks the primary request thread, and the third
        /// cleans up the correlation-related calls.
        /// </summary>
        private readonly List<ITraceTransformer>[] _threadCorrelationTransformerGroups = new List<ITraceTransformer>[]
        {
            new List<ITraceTransformer>
            {
               // CombineKnownTailCalls appears here with the thread-detection method set and again
               // in post-processing with a different set, so the two stages combine different
               // calls.
               new ReparentEntryPointTailCalls(),
               new CombineKnownTailCalls(CombineKnownTailCalls.ThreadDetectionKnownActionableMethods),
            },
            new List<ITraceTransformer>
            {
                new AsyncStateCorrelation(),
                new ThreadStartExitCorrelation(),
                new ThreadPoolQueueUserWorkItemExitCorrelation(),
                new TaskRunExitCorrelation(),
                new TaskStartExitCorrelation(),
                new TaskContinuationExitCorrelation(),
                new ThreadingTimerExitCorrelation(),
                new TaskContinuationRunEntryCorrelation(),
                new TimerQueueCallbackEntryCorrelation(),
                new ThreadHelperThreadStartEntryCorrelation(),
                new ThreadPoolWorkQueueDispatchEntryCorrelation(),
                new ExecutionContextRunInternalEntryCorrelation(),
                new CorrelateElrolix4NetCalls(),
                new DeterminePrimaryRequestThread(),
            },
            new List<ITraceTransformer>
            {
                new CleanElrolix4NetCalls(),
                new CleanThreadCorrelationCalls()
            },
        };

        /// <summary>
        /// The correlation stage has a single filter, unlike the eight used in post-processing.
        /// </summary>
        private readonly List<IBundleFilter> _threadCorrelationFilters = new List<IBundleFilter>
        {
            // Filtering is done in order of given, from cheapest calculation to most expensive calculation
            new GhostFilter(), // Lacking and expected return data means a ghost stack and can be removed
        };

        public DotNetTransformerProvider(IAgentLogger logger)
        {
            // This must come before InitTransformerGroups, which passes _logger to
            // ExtractHttpClientExternalCalls; reversing the two lines would hand that transformer
            // a null logger.
            _logger = logger;
            
            InitTransformerGroups();
        }

        private void InitTransformerGroups()
        {
            // Five groups: first tail-call combining and overload removal, then extraction of HTTP
            // details and database, Redis and external-call queries, then library marking and
            // system-frame replacement, then frame cleaning, and finally the fillers and
            // repeated-call combining.
            _postProcessingTransformerGroups = new List<ITraceTransformer>[]
            {
                new List<ITraceTransformer>
                {
                    // These must be defined before the custom markup is removed
                    // However, due to genericisation of the method names, they must happen on individual Bundles
                    new CombineKnownTailCalls(CombineKnownTailCalls.PostProcessingKnownActionableMethods),
                    new RemoveKnownOverloadedCalls(),
                },
                new List<ITraceTransformer>
                {
                    new AspNet.PopulateHttpDetails(),
                    new AspNetCore.PopulateHttpDetails(),
                    new AspNet.PopulateHttpStatusCode(),
                    new AspNetCore.PopulateHttpStatusCode(),
                    new AspNetCore.PopulateAspNetCoreHttpDetails(new BestAvailableUriBuilder(), new IHttpDetailsTransformer[]{
                        new HttpPathTransformer(),
                        new HttpMethodTransformer(),
                        new ConnectionStartLineDetailsTransformer(),
                    }),
                    new AspNet.PopulateRequestDuration(),
                    new ExtractMySqlQueries(),
                    new ExtractPostgresQueries(),
                    new ExtractMicrosoftSqlServerQueries(),
                    new ExtractEDBPostgresQueries(),
                    new ExtractOracleQueries(),
                    new ExtractElasticSearchQueries(),
                    new ExtractServiceStackRedisQueries(),
                    new ExtractStackExchangeRedisQueries(),
                    new ExtractHttpExternalCalls(),
                    // Should only be used when calls cause errors that make it up the stack and aren't intercepted, otherwise there will be duplication of frames,
                    // idea is that would be ok, but the Combine method repeating frames will cause missed duration details
                    new ExtractHttpClientExternalCalls(_logger),
                },
                new List<ITraceTransformer>()
                {
                    new MarkKnownLibraries(),
                    new RenameMoveNextFrames(),
                    new DotNet(),
                    new AspNet.ReplaceSystemFrames(),
                    new AspNetCore.ReplaceAspNetCoreKestrelSystemFrames(),
                    new AspNetCore.ReplaceAspNetCoreIISSystemFrames(),
                },
                new List<ITraceTransformer>
                {
                    // Need to fill frames that can now exist after the database and http translations
                    new RemoveAspNetInspectionFrames(),
                    new RemoveAspNetCoreInspectionFrames(),
                    new CleanHttpExternalCalls(),
                    new CleanRedisFactoryFrames(),
                    new CleanDatabaseFrames(),
                    new CleanElrolix4NetCalls(),
                    new CleanKnownLibraryFrames(),
                    new CleanAspNetCoreViewRenderingCalls(),
                },
                new List<ITraceTransformer>
                {
                    new AddAspNetFillerFrames(),
                    new TerminatedThreadDurationFiller(),
                    new ThreadSleepDurationFiller(),
                    new CombineRepeatingMethodCalls(),
                }
            };
        }

        /// <summary>
        /// Covers every .NET process type: request, background and framework-specific. Any other
        /// type, Node.js and Ruby, is left to other providers.
        /// </summary>
        public bool Handles(DetailsBundle bundle)
        {
            // Eleven ProcessType values are accepted and anything else returns false. DotNetCore
            // matches here and also in DotNetCoreThreadCorrelationStrategy, so such bundles use
            // this provider together with that strategy.
            return bundle.ProcessType == ProcessType.IIS ||
                   bundle.ProcessType == ProcessType.WindowsService ||
                   bundle.ProcessType == ProcessType.Standalone ||
                   bundle.ProcessType == ProcessType.IISExpress ||
                   bundle.ProcessType == ProcessType.Fallback ||
                   bundle.ProcessType == ProcessType.DotNetCore ||
                   bundle.ProcessType == ProcessType.CLRBackground ||
                   bundle.ProcessType == ProcessType.webapi ||
                   bundle.ProcessType == ProcessType.mvc ||
                   bundle.ProcessType == ProcessType.wcf ||
                   bundle.ProcessType == ProcessType.wpf;
        }

        /// <summary>
        /// Returns the live array rather than a copy, so a caller that changes a group changes it
        /// for every later bundle.
        /// </summary>
        public List<ITraceTransformer>[] PostProcessingTransformers
        {
            get { return _postProcessingTransformerGroups; }
        }

        public List<IBundleFilter> PostProcessingFilters
        {
            get { return _postProcessingFilters; }
        }

        /// <summary>
        /// Unlike the Node.js and Ruby providers, which build a new empty array on each call, this
        /// returns one shared, populated array.
        /// </summary>
        public List<ITraceTransformer>[] ThreadCorrelationTransformers
        {
            get { return _threadCorrelationTransformerGroups; }
        }

        public List<IBundleFilter> ThreadCorrelationFilters
        {
            get { return _threadCorrelationFilters; }
        }
    }
}
