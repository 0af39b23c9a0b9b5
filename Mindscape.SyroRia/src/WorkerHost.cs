/*
 * Hosts the agent. Start loads settings, builds the management services and waits for registration
 * on a long-running thread, and a Registered event builds and starts the trace pipeline. In the
 * pipeline, receivers feed a chain of queues, each drained by its own worker: trace manager,
 * thread detection, thread correlation, post-processing, live blacklisting, sampling and then the
 * transmission manager. The Registered, Deregistered and trace folder change handlers share
 * _startLock and the _started flag. Each run is tied to a CancellationTokenSource that those
 * handlers or Stop cancel. Counters are read back from the current workers and queues whenever
 * AgentStatistics asks for a refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Queue;
using Mindscape.SyroRia.Receivers;
using Mindscape.SyroRia.Sampling;
using Mindscape.SyroRia.Services;
using Mindscape.SyroRia.Services.Blacklist;
using Mindscape.SyroRia.Services.Messaging;
using Mindscape.SyroRia.Statistics;
using Mindscape.SyroRia.Trace;
using Mindscape.SyroRia.Trace.PostProcess;
using Mindscape.SyroRia.Transmitters;
using Mindscape.SyroRia.Utils;
using Mindscape.Elrolix.Common.Interfaces.Utilities;
using Microsoft.Extensions.Hosting;

namespace Mindscape.SyroRia
{
    public class WorkerHost : IHostedService
    {
        /// <summary>
        /// Stop cancels this source. It also bounds the registration loop and is given to
        /// AgentManagementService, and it stays separate from the per-run pipeline source.
        /// </summary>
        private readonly CancellationTokenSource _stopTokenSource;
        private readonly AgentStatistics _agentStatistics;
        protected readonly IAgentLogger Logger;
        protected readonly IAgentConfiguration Configuration;
        /// <summary>
        /// Start creates these, so they are null until Start has run.
        /// </summary>
        protected AgentSettingsStore AgentSettingsStore;
        protected ServerConfigurator ServerConfigurator;

        private ITransmissionManager _transmissionManager;
        private AgentManagementService _agentManagementService;
        private IApplicationSettingsManagementService _applicationSettingsManagementService;
        private IBlacklistFileWriter _blacklistFileWriter;
        private ITraceReceiver _receiver;
        private ITraceManager _traceManager;
        private IThreadCorrelationWorker _threadCorrelationWorker;
        private SamplingWorker _samplingWorker;
        private HttpClient _httpClient;
        private ApiBinaryTransmitter _apiTransmitter;
        private LiveBlacklistWorker _liveBlacklistWorker;
        private DebugService _debugService;

        /// <summary>
        /// Filled on each pipeline start and cleared on stop. PopulateAgentStatistics sums their
        /// counters, so after a stop the post-processing and thread detection totals read 0.
        /// </summary>
        private readonly List<IBundleProcessingWorker> _postProcessingWorkers;
        private readonly List<IBundleProcessingWorker> _threadDetectionWorkers;
        /// <summary>
        /// Set true only at the very end of StartProcessingPipeline and false in
        /// StopProcessingPipeline.
        /// </summary>
        private bool _started;
        private DateTime _agentStartTime;
        /// <summary>
        /// The queues are replaced with new instances on every pipeline start, so items still
        /// queued when a run stops are not carried into the next run.
        /// </summary>
        private ProcessingQueue _traceManagerInputQueue;
        private PostProcessingQueue _threadDetectionInputQueue;
        private CorrelationQueue _threadCorrelationInputQueue;
        private PostProcessingQueue _postProcessingInputQueue;
        private PostProcessingQueue _liveBlacklistingInputQueue;
        private PostProcessingQueue _samplingInputQueue;
        private BatchQueue _transmissionManagerInputQueue;
        /// <summary>
        /// The token source of the current run; it is null until the first start, and
        /// StopProcessingPipeline accepts null.
        /// </summary>
        private CancellationTokenSource _pipelineTokenSource;

        /// <summary>
        /// Serializes the Registered, Deregistered and TraceFolderChanged handlers so that pipeline
        /// starts and stops do not interleave.
        /// </summary>
        private readonly object _startLock = new object();
        /// <summary>
        /// Only sets up state and starts nothing. A caller-supplied stopTokenSource can also cancel
        /// registration; without one, a private source is created.
        /// </summary>
        public WorkerHost(IAgentLogger logger, IAgentConfiguration configuration, CancellationTokenSource stopTokenSource = null)
        {
            _stopTokenSource = stopTokenSource ?? new CancellationTokenSource();
            _postProcessingWorkers = new List<IBundleProcessingWorker>();
            _threadDetectionWorkers = new List<IBundleProcessingWorker>();
            _agentStatistics = new AgentStatistics();
            // Subscribing here means a refresh before any pipeline run still succeeds, with the
            // pipeline fields falling back to 0.
            _agentStatistics.RefreshRequested += PopulateAgentStatistics;

            Logger = logger;
            Configuration = configuration;
        }

        /// <summary>
        /// The statistics this host fills, for workers that refresh them beside it.
        /// </summary>
        public AgentStatistics Statistics => _agentStatistics;

        /// <summary>
        /// The host's token is not used, and the returned task is already complete once Start
        /// returns.
        /// </summary>
        Task IHostedService.StartAsync(CancellationToken cancellationToken)
        {
            Start();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Workers are signalled through cancellation and are not awaited.
        /// </summary>
        Task IHostedService.StopAsync(CancellationToken cancellationToken)
        {
            Stop();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The settings store must exist before the logger gets the agent id and before the
        /// configurator and services that take it. The event handlers are attached before the
        /// client starts and registration begins, so an early Registered event finds them in place.
        /// </summary>
        public void Start(string defaultApiKey = null)
        {
            _agentStartTime = DateTime.UtcNow;

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            Logger.Log(string.Format("Starting Agent (Version: {0})", version));

            Logger.Log(string.Format("Timing frequency is {0}", Mindscape.Elrolix.APM.Utilities.TimeUtils.GetFrequency()));

            Configuration.LogConfiguration(Logger);

            ISettingsFileStore settingsFileStore = new SettingsFileStore(Configuration.SettingsDirectoryPath);
            IApiRequestHandler requestHandler = new ApiRequestHandler(Logger);
            AgentSettingsStore = new AgentSettingsStore(settingsFileStore, Logger, true);
            
            Logger.AgentId = AgentSettingsStore.AgentId.ToString();
            // A null or empty key leaves the store's default API key unchanged.
            if (!string.IsNullOrEmpty(defaultApiKey))
            {
                AgentSettingsStore.DefaultApiKey = defaultApiKey;
            }

            ServerConfigurator = new ServerConfigurator(Logger, AgentSettingsStore, Configuration, version, AzureConfigurationHelper.InAzure);

            _blacklistFileWriter = new BlacklistFileWriterService(Configuration.BlacklistDirectoryPath, Logger, AgentSettingsStore, Configuration.LiveBlacklistingEnabled);

            _agentManagementService = new AgentManagementService(
                Configuration, AgentSettingsStore, settingsFileStore, requestHandler, _agentStatistics, Logger, _stopTokenSource.Token);
            _applicationSettingsManagementService = new ApplicationSettingsManagementService(Logger, _agentManagementService, _blacklistFileWriter, AgentSettingsStore);

            // A registration that starts the pipeline gets a fresh token source, since a source
            // cancelled by an earlier stop cannot be reused. A running pipeline keeps its own
            // source (so DeRegister and Stop still cancel it) and StartProcessingPipeline returns early.
            _agentManagementService.Registered += (sender, args) =>
            {
                lock (_startLock)
                {
                    _pipelineTokenSource = _started ? _pipelineTokenSource : new CancellationTokenSource();
                    StartProcessingPipeline(_pipelineTokenSource.Token);
                }
            };

            // Stops the current run but leaves _stopTokenSource alone, so a later Registered event
            // finds _started false and builds a fresh run.
            _agentManagementService.Deregistered += (sender, args) =>
            {
                lock (_startLock)
                {
                    StopProcessingPipeline(_pipelineTokenSource);
                }
            };

            // Always restarts, whether or not a Registered event has fired. The stop resets
            // _started, so the new run picks up the new TraceFolder for its local file
            // transmitter.
            Configuration.TraceFolderChanged += (sender, args) =>
            {
                lock (_startLock)
                {
                    StopProcessingPipeline(_pipelineTokenSource);
                    _pipelineTokenSource = new CancellationTokenSource();
                    StartProcessingPipeline(_pipelineTokenSource.Token);
                }
            };

            Logger.Log($"Starting Agent Management client on port {Configuration.AgentManagementListeningPort}");
            _agentManagementService.StartClient(Configuration.AgentManagementListeningPort);
            StartAgentRegistration();
        }

        /// <summary>
        /// Registration runs on a long-running thread bound to _stopTokenSource, so Start returns
        /// without waiting for it.
        /// </summary>
        protected virtual void StartAgentRegistration()
        {
            Logger.Log("Waiting for the Agent to register with Elrolix (" + Configuration.ApiEndpoint + ")");
            StartLongRunning(() => _agentManagementService.TryRegisterAndWaitForRegisteredState(), _stopTokenSource.Token);
        }

        /// <summary>
        /// Called under _startLock and returns at once while a run is active. It creates fresh
        /// queues, wires each worker between its input and output queue, and starts every stage
        /// before the receiver and the API message processor.
        /// </summary>
        private void StartProcessingPipeline(CancellationToken cancellationToken)
        {
            if (_started)
            {
                return;
            }

            _traceManagerInputQueue = new ProcessingQueue();

            // The four PostProcessingQueues are bounded by MaximumInternalQueueLength; the
            // processing, correlation and batch queues take no length argument here.
            _threadDetectionInputQueue = new PostProcessingQueue(Configuration.MaximumInternalQueueLength);
            _threadCorrelationInputQueue = new CorrelationQueue();
            _postProcessingInputQueue = new PostProcessingQueue(Configuration.MaximumInternalQueueLength);

            _samplingInputQueue = new PostProcessingQueue(Configuration.MaximumInternalQueueLength);
            _liveBlacklistingInputQueue = new PostProcessingQueue(Configuration.MaximumInternalQueueLength);
            _transmissionManagerInputQueue = new BatchQueue();

            var transmitters = new List<IBatchTransmitter>();

            // Application settings are updated before any worker is built, and the out result is
            // discarded.
            _applicationSettingsManagementService.UpdateAll(out _);

            // With a TraceFolder set, a local file transmitter is placed ahead of the API
            // transmitter in the list given to MulticastBatchTransmitter; with an empty folder,
            // the API transmitter is the only entry.
            if (!string.IsNullOrEmpty(Configuration.TraceFolder))
            {
                transmitters.Add(new LocalFileBatchTransmitter(Logger, Configuration.TraceFolder));
            }

            // A new client is created for every run because StopProcessingPipeline disposes the
            // previous one.
            _httpClient = new HttpClient();
            IHttpClientProxy httpClientProxy = new HttpClientProxy(_httpClient);

            _apiTransmitter = new ApiBinaryTransmitter(Configuration.ApiEndpoint, AgentSettingsStore.AgentId.ToString(), Logger, httpClientProxy, cancellationToken);
            transmitters.Add(_apiTransmitter);

            var dateProvider = DateProviderFactory.Instance;
            // This call also starts a ProcessMonitor thread on the run's token. The same provider
            // instance feeds the sampler factory, the trace tagger, the blacklist worker and the
            // trace manager.
            var processConfigurationProvider = CreateProcessConfigurationProvider(cancellationToken);

            var dataSamplerFactory = new DataSamplerFactory(processConfigurationProvider, AgentSettingsStore, DateProviderFactory.Instance, cancellationToken);
            var transmissionManagerTransmitter = new MulticastBatchTransmitter(transmitters);
            var traceTagger = GetTraceTagger(dateProvider, processConfigurationProvider);

            // Must come after _liveBlacklistingInputQueue and _samplingInputQueue are created,
            // since CreateLiveBlacklistWorker reads those fields.
            _liveBlacklistWorker = CreateLiveBlacklistWorker(processConfigurationProvider, cancellationToken);

            _samplingWorker = new SamplingWorker(
                _samplingInputQueue, _transmissionManagerInputQueue, dataSamplerFactory, traceTagger, Logger, cancellationToken);

            _threadCorrelationWorker = new ThreadCorrelationWorker(_threadCorrelationInputQueue, _postProcessingInputQueue, Logger, DateProviderFactory.Instance, cancellationToken);

            _traceManager = new TraceManager(
                Logger, _traceManagerInputQueue, _threadDetectionInputQueue, processConfigurationProvider, dateProvider, Configuration, dataSamplerFactory,
                cancellationToken);
            _agentManagementService.SetTraceManager(_traceManager);

            _transmissionManager = new TransmissionManager(
                Logger, _transmissionManagerInputQueue, null, transmissionManagerTransmitter, null, Configuration.MaximumTracesPerApiBatch, cancellationToken);

            var receivers = new List<ITraceReceiver>();

            // NetworkTransmissionMode is a set of flags, and each set flag adds one receiver
            // writing into the same trace manager queue. For example, Udp|Tcp gives two receivers,
            // which are then wrapped in MultiChannelReceiver below.
            if (Configuration.NetworkTransmissionMode.HasFlag(NetworkTransmissionMode.Udp))
            {
                Logger.Log("Listening for network activity using UDP");
                receivers.Add(new UdpTraceReceiver(Logger, Configuration, _traceManagerInputQueue, cancellationToken));
            }

            if (Configuration.NetworkTransmissionMode.HasFlag(NetworkTransmissionMode.Tcp))
            {
                Logger.Log("Listening for network activity using TCP");
                receivers.Add(new TcpTraceReceiver(Logger, Configuration, _traceManagerInputQueue, cancellationToken));
            }

            if (Configuration.NetworkTransmissionMode.HasFlag(NetworkTransmissionMode.NamedPipe))
            {
                Logger.Log("Listening for network activity using NamedPipes");
                receivers.Add(new PipeTraceReceiver(Logger, Configuration, _traceManagerInputQueue, cancellationToken));
            }

            if (Configuration.NetworkTransmissionMode.HasFlag(NetworkTransmissionMode.File))
            {
                Logger.Log("Listening for network activity using File IPC");
                receivers.Add(new FileTraceReceiver(Logger, Configuration, _traceManagerInputQueue, cancellationToken));
            }

            // Throwing here leaves _started false, so the next Registered or folder change event
            // attempts a full start again. By then the ProcessMonitor thread and the metadata
            // preload tasks have already been started.
            if (receivers.Count == 0)
            {
                throw new NotSupportedException("No channels have been configured");
            }
            else if (receivers.Count == 1)
            {
                Logger.Log("Receiver is listening on a single channel");
                _receiver = receivers[0];
            }
            else
            {
                Logger.Log("Receiver is listening on multiple channels");
                _receiver = new MultiChannelReceiver(receivers, Logger, cancellationToken);
            }

            MessageProcessorContext messageProcessorContext = new MessageProcessorContext()
            {
                Logger = Logger,
                AgentStatistics = _agentStatistics,
                AgentConfiguration = Configuration,
                AgentManagementService = _agentManagementService,
                ApplicationSettingsManagementService = _applicationSettingsManagementService
            };
            ApiMessageProcessor apiMessageProcessor = new ApiMessageProcessor(messageProcessorContext, cancellationToken);

            Logger.Log("Starting Live Blacklisting Worker thread");
            StartLongRunning(() => _liveBlacklistWorker.Execute(), cancellationToken);

            Logger.Log("Starting Sampling Worker thread");
            StartLongRunning(() => _samplingWorker.Execute(), cancellationToken);

            Logger.Log(string.Format("Starting {0} Post Processing Worker(s)", Configuration.PostProcessingThreads));
            // All post-processing workers read the same input queue; a setting of 0 starts none.
            for (int count = 0; count < Configuration.PostProcessingThreads; ++count)
            {
                var worker = new PostProcessingWorker(_postProcessingInputQueue, _liveBlacklistingInputQueue, Logger, Configuration, cancellationToken);
                _postProcessingWorkers.Add(worker);
                
                // worker is declared inside the loop body, so each lambda captures its own
                // instance and not the last one.
                StartLongRunning(() => worker.Execute(), cancellationToken);
            }

            Logger.Log(string.Format("Starting {0} Thread Detection Worker(s)", Configuration.ThreadProcessingThreads));
            for (int count = 0; count < Configuration.ThreadProcessingThreads; ++count)
            {
                var worker = new ThreadDetectionWorker(_threadDetectionInputQueue, _threadCorrelationInputQueue, Logger, Configuration, cancellationToken);
                _threadDetectionWorkers.Add(worker);
                
                StartLongRunning(() => worker.Execute(), cancellationToken);
            }

            Logger.Log("Starting Thread Correlation Worker thread");
            StartLongRunning(() => _threadCorrelationWorker.Execute(), cancellationToken);

            Logger.Log("Starting Trace Manager thread");
            StartLongRunning(() => _traceManager.Execute(), cancellationToken);

            Logger.Log("Starting Transmission Manager threads");
            // The transmission manager starts its own threads through Start and not through
            // StartLongRunning.
            _transmissionManager.Start();

            Logger.Log("Starting Trace Receiver thread");
            // The receiver starts after every stage it feeds, so a consumer is running by the time
            // traces arrive.
            StartLongRunning(() => _receiver.Execute(), cancellationToken);

            Logger.Log("Starting API Message processor");
            StartLongRunning(() => apiMessageProcessor.Execute(), cancellationToken);

            StartDebugService();

            Logger.Log("Initialization completed, listening for data...");
            // Reached only if every step above succeeded; an exception anywhere earlier leaves
            // _started false.
            _started = true;
        }

        /// <summary>
        /// Endless loops get their own thread, so they don't hold thread-pool threads that later
        /// stages and HTTP calls wait for.
        /// </summary>
        protected static void StartLongRunning(Action loop, CancellationToken cancellationToken)
        {
            // LongRunning makes the default scheduler use a dedicated thread; if the token is
            // already cancelled, the task is cancelled and the loop never runs.
            Task.Factory.StartNew(loop, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        protected virtual void StartDebugService()
        {
            // The debug service runs only when an endpoint is configured.
            if (string.IsNullOrEmpty(Configuration.DebugEndpoint))
            {
                return;
            }

            Logger.Log("Starting Debug Service on " + Configuration.DebugEndpoint);
            // A new service is created on each run, and StopDebugService stops and clears it when
            // the pipeline stops.
            _debugService = new DebugService(Configuration.DebugEndpoint);
            _debugService.Start(new DebugContext { TraceManager = _traceManager });
        }

        protected virtual void StopDebugService()
        {
            // The null check makes this a no-op without a debug endpoint or on a repeated stop.
            _debugService?.Stop();
            _debugService = null;
        }

        /// <summary>
        /// Builds the tagger from system, Azure and AWS sources. The two metadata lookups are
        /// preloaded on thread-pool tasks that are not awaited, so the tagger is returned at once.
        /// </summary>
        protected virtual TraceTagger GetTraceTagger(IDateProvider dateProvider, IProcessConfigurationProvider processConfigurationProvider)
        {
            Logger.LogDebug("Setting up tags from system info, Azure Metadata API, and AWS Metadata API");
            TraceTagger traceTagger = new TraceTagger(dateProvider, Logger, 1800);
            AzureInstanceMetadataService azureHttpMetadataService = new AzureInstanceMetadataService(
                new HttpClientFactory(),
                new Uri($"http://{Configuration.AzureMetadataHost}/metadata/instance?api-version=2017-08-01"),
                Logger);
            Uri awsInfoUrl = new Uri($"http://{Configuration.AWSMetadataHost}/2016-09-02/meta-data/");
            AWSInstanceMetadataService awsInfoService =
                new AWSInstanceMetadataService(new HttpClientFactory(), awsInfoUrl, Logger);

            // The discarded tasks are never observed, which is why PreloadInstanceMetadata catches
            // its own exceptions.
            _ = Task.Run( () => {
                PreloadInstanceMetadata(awsInfoService);
            } );

            _ = Task.Run( () => {
                PreloadInstanceMetadata(azureHttpMetadataService);
            } );
            
            traceTagger.AddTagPairSource(new SystemTagPairSource(processConfigurationProvider));
            traceTagger.AddTagPairSource(azureHttpMetadataService);
            traceTagger.AddTagPairSource(awsInfoService);

            return traceTagger;
        }

        /// <summary>
        /// Reads _liveBlacklistingInputQueue and _samplingInputQueue, so it must run after
        /// StartProcessingPipeline has created them. With live blacklisting disabled, a
        /// DisabledLiveBlacklistAnalyzer is plugged in and the worker is still built on the same
        /// two queues.
        /// </summary>
        protected LiveBlacklistWorker CreateLiveBlacklistWorker(
            IProcessConfigurationProvider processConfigurationProvider, CancellationToken cancellationToken)
        {
            ILiveBlacklistTraceAnalyzer liveBlacklistTraceAnalyzer;

            if (Configuration.LiveBlacklistingEnabled)
            {
                liveBlacklistTraceAnalyzer = new LiveBlacklistTraceAnalyzer();
                liveBlacklistTraceAnalyzer.AddEvaluator(new MethodCallDurationEvaluator(Configuration.QuickMethodDurationMicroseconds, Configuration.QuickMethodCounter));
            }
            else
            {
                liveBlacklistTraceAnalyzer = new DisabledLiveBlacklistAnalyzer();
            }

            var worker = new LiveBlacklistWorker(
                _liveBlacklistingInputQueue,
                _samplingInputQueue,
                liveBlacklistTraceAnalyzer,
                processConfigurationProvider,
                AgentSettingsStore,
                _blacklistFileWriter,
                Logger,
                cancellationToken);
            return worker;
        }

        /// <summary>
        /// Catches every exception, so an unreachable metadata host only produces a debug log and
        /// nothing escapes to the unobserved task.
        /// </summary>
        protected void PreloadInstanceMetadata(IInstanceMetadataService service)
        {
            try
            {
                service.LoadInfo();
            }
            catch
            {
                Logger.LogDebug($"Unable to connect to {service.GetType().Name}");
            }
        }

        /// <summary>
        /// Each run creates its own ProcessMonitor, whose thread receives that run's token.
        /// </summary>
        protected virtual IProcessConfigurationProvider CreateProcessConfigurationProvider(CancellationToken cancellationToken)
        {
            var processMonitor = new ProcessMonitor( AgentSettingsStore, ServerConfigurator, Logger, cancellationToken );
            Logger.Log("Starting Process Monitor thread");
            StartLongRunning(() => processMonitor.Execute(), cancellationToken);
            return processMonitor;
        }


        /// <summary>
        /// Cancels the given run's token, disposes the receiver and HttpClient, clears both worker
        /// lists and resets _started. The queue and stage fields keep their old objects, so a
        /// refresh after a stop still reads the stopped run's counters, except the sums over the
        /// cleared lists, which read 0.
        /// </summary>
        private void StopProcessingPipeline(CancellationTokenSource pipelineTokenSource)
        {
            pipelineTokenSource?.Cancel();
            _receiver?.Dispose();
            _httpClient?.Dispose();

            _postProcessingWorkers.Clear();
            _threadDetectionWorkers.Clear();
            
            StopDebugService();
            
            _started = false;
        }

        /// <summary>
        /// Runs on each RefreshRequested event; if the sender is not an AgentStatistics, nothing is
        /// written.
        /// </summary>
        private void PopulateAgentStatistics(object sender, EventArgs args)
        {
            if (!(sender is AgentStatistics agentStatistics))
            {
                return;
            }

            // Milliseconds since Start; for example, a start 90 seconds ago gives 90000.
            agentStatistics.TraceStatistics.UpTime = (DateTime.UtcNow - _agentStartTime).TotalMilliseconds;
            // Before the first pipeline start every field falls back to 0.
            agentStatistics.TraceStatistics.TotalProcessed = _traceManager?.TracesProcessed ?? 0;
            agentStatistics.TraceStatistics.PostProcessed = _postProcessingWorkers.Sum(w => w.PostProcessed);
            agentStatistics.TraceStatistics.DiscardedBySampling = _samplingWorker?.DroppedFromSampling ?? 0;
            agentStatistics.TraceStatistics.DiscardedByProfilerSampling = _traceManager?.TracesDiscardedAsProfilerSampled ?? 0;
            agentStatistics.TraceStatistics.DiscardedByFilter = _traceManager?.TracesDiscardedByFilter ?? 0;
            agentStatistics.TraceStatistics.DiscardedAsTerminated = _traceManager?.TracesDiscardedAsTerminated ?? 0;
            agentStatistics.TraceStatistics.QueuedForDelivery = _transmissionManager?.Processed ?? 0;
            agentStatistics.TraceStatistics.DeliveryFailedTotal = _transmissionManager?.Failed ?? 0;
            agentStatistics.TraceStatistics.DeliveryFailedInvalidApiKey = _transmissionManager?.InvalidApiKey ?? 0;
            agentStatistics.TraceStatistics.DeliveryFailedInvalidInvalidEndpoint = _transmissionManager?.InvalidEndpoint ?? 0;
            agentStatistics.TraceStatistics.DeliveryFailedInvalidRateLimited = _transmissionManager?.RateLimited ?? 0;
            agentStatistics.TraceStatistics.TotalPostProcessingTimeInMillis = _postProcessingWorkers.Sum(w => w.TotalProcessingTimeInMillis);
            agentStatistics.TraceStatistics.TotalThreadDetectionProcessingTimeInMillis = _threadDetectionWorkers.Sum( w => w.TotalProcessingTimeInMillis );

            agentStatistics.ReceiverStatistics.BytesReceived = _receiver?.BytesReceived ?? 0;
            agentStatistics.ReceiverStatistics.PacketsReceived = _receiver?.PacketsReceived ?? 0;

            agentStatistics.CommandStatistics.CommandsParsed = _traceManager?.CommandsParsed ?? 0;
            agentStatistics.CommandStatistics.CommandsApplied = _traceManager?.CommandsApplied ?? 0;
            agentStatistics.CommandStatistics.CommandsRejectedTraceBuilderLimit = _traceManager?.CommandsRejectedTraceBuilderLimit ?? 0;

            agentStatistics.QueueStatistics.ProcessingQueueLength = _traceManagerInputQueue?.Count ?? 0;
            agentStatistics.QueueStatistics.ThreadDetectionQueueLength = _threadDetectionInputQueue?.Count ?? 0;
            agentStatistics.QueueStatistics.ThreadCorrelationQueueLength = _threadCorrelationInputQueue?.Count ?? 0;
            agentStatistics.QueueStatistics.PostProcessingQueueLength = _postProcessingInputQueue?.Count ?? 0;
            agentStatistics.QueueStatistics.SamplingQueueLength = _samplingInputQueue?.Count ?? 0;
            agentStatistics.QueueStatistics.BatchQueueLength = _transmissionManagerInputQueue?.Count ?? 0;
        }

        /// <summary>
        /// Stops the current run first and then cancels _stopTokenSource, which bounds the
        /// registration thread; on a repeated call, both cancellations are simply repeated.
        /// </summary>
        public void Stop()
        {
            Logger.Log("Stopping Agent");

            StopProcessingPipeline(_pipelineTokenSource);

            _stopTokenSource.Cancel();
        }
    }
}
