/*
 * Turns raw profiler command packets into per-thread or per-process trace builders and hands their
 * completed bundles to a post-processing queue. Execute drains the inbound byte queue and unwraps
 * batches, which are replayed per process in counter order. Each command is parsed and routed by
 * GetTraceBuilder to a builder, which creates processes, builders and strategies on demand; the
 * command is then applied, and any completed bundles pass through the completion filters to
 * delivery. Process state lives in dictionaries keyed by process id or builder key, and builders
 * are added and removed under _traceBuilderLock. A periodic cleanup pass forces termination of
 * traces that exceed limit filters, and a side task replays bundle files from a local folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Model.WireProtocol.Commands;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Model.WireProtocol;
using Mindscape.SyroRia.Model.WireProtocol.ExtendedCommands;
using Mindscape.SyroRia.Queue;
using Mindscape.SyroRia.Services;
using Mindscape.SyroRia.Trace.Filters;
using Mindscape.SyroRia.Trace.Context;
using Mindscape.SyroRia.Sampling;
using Mindscape.Elrolix.APM.Utilities;
using Mindscape.Elrolix.APM.Messages.Converters;
using Mindscape.Elrolix.Common.Interfaces.Utilities;
using Mindscape.SyroRia.Common;

namespace Mindscape.SyroRia.Trace
{
    /// <summary>
    /// Counters exposed as properties are plain long fields that are incremented while commands are
    /// handled and are never reset by this class.
    /// </summary>
    public class TraceManager : ITraceManager
    {
        /// <summary>
        /// Number of bytes at the start of a batch payload that come before the first inner
        /// command; ProcessBatchedCommand starts reading inner length prefixes at this offset.
        /// </summary>
        private const int BATCH_STARTING_OFFSET = 13;

        private readonly IProcessingQueue<byte[]> _processingQueue;
        private readonly IProcessingQueue<DetailsBundle> _postProcessingQueue;
        private readonly IAgentLogger _logger;
        private readonly IProcessConfigurationProvider _configurationProvider;
        private readonly IDateProvider _dateProvider;
        private readonly IProfilerSampledDataSamplerFactory _dataSamplerFactory;
        /// <summary>
        /// Checked by the Execute loop and by the local file monitor; its wait handle also paces
        /// Execute's idle wait between drains.
        /// </summary>
        private readonly CancellationToken _token;
        /// <summary>
        /// Checked in list order against each completed bundle, and the first rejection stops the
        /// check, so the order decides which filter name is logged and whether debug output is
        /// saved.
        /// </summary>
        private readonly List<IBundleFilter> _traceCompletionFilters;
        /// <summary>
        /// Used only by TerminateLongRunningTraces against traces still being built, unlike the
        /// completion filters, which see finished bundles.
        /// </summary>
        private readonly List<ITraceFilter> _traceLimitFilters;
        /// <summary>
        /// Folder for .invalid dumps of rejected or terminated bundles; null or empty makes
        /// PersistInvalidPayload do nothing.
        /// </summary>
        private readonly string _debugFolder;
        /// <summary>
        /// Inbound folder polled by MonitorForLocalTraceFiles; when null or empty, Execute does not
        /// start the monitor at all.
        /// </summary>
        private readonly string _localTraceFolder;

        /// <summary>
        /// Date-provider time of the last cleanup pass; it starts at construction time, so the
        /// first pass waits one full _traceCleanupFrequency.
        /// </summary>
        private DateTime _lastCleanupPerformed;
        private readonly TimeSpan _traceCleanupFrequency;
        /// <summary>
        /// Cap on the size of _activeTraceBuilders; int.MaxValue skips the capacity work in
        /// CanCreateAnotherTraceBuilder.
        /// </summary>
        private readonly int _maxActiveTraceBuilders;

        /// <summary>
        /// Not readonly because SetDiscardTerminatedTraces can change it after construction.
        /// </summary>
        private bool _discardTerminatedTraces;
        private long _tracesProcessed;
        private long _commandsParsed;
        private long _commandsApplied;
        private long _commandsRejectedTraceBuilderLimit;
        private long _tracesDiscardedAsProfilerSampled;
        private long _tracesDiscardedByFilter;
        private long _tracesDiscardedAsTerminated;

        /// <summary>
        /// Held around every add to and removal from _activeTraceBuilders in this class; lookups
        /// and enumerations are done without it.
        /// </summary>
        private object _traceBuilderLock = new object();
        /// <summary>
        /// Builders keyed by their UniqueKey, which is per thread or per process depending on the
        /// process type (see GetUniqueKey).
        /// </summary>
        private readonly Dictionary<long, ITraceBuilder> _activeTraceBuilders = new Dictionary<long, ITraceBuilder>();
        /// <summary>
        /// Per-process factory that produces a builder from provider, key, process id and thread
        /// id; IsKnownProcess tests for an entry here, and ApplyBuilderStrategy overwrites entries,
        /// but this class never removes them.
        /// </summary>
        private readonly Dictionary<int, Func<IProcessConfigurationProvider, long, int, int, ITraceBuilder>> _processBuilderStrategies = new Dictionary<int, Func<IProcessConfigurationProvider, long, int, int, ITraceBuilder>>();
        /// <summary>
        /// Per-process context that holds batch sequencing state, pending batches, method cache and
        /// frequency; FinalizeProcess removes it when the process ends.
        /// </summary>
        private readonly Dictionary<int, ProcessContext> _processCaches = new Dictionary<int, ProcessContext>();
        /// <summary>
        /// Maps the ProcessType string of a ".NET" CT_PROCESS_TYPE command to a ProcessType; any
        /// other string leaves the type unresolved.
        /// </summary>
        private readonly Dictionary<string, ProcessType> _dotNetProcessTypeMap = new Dictionary<string, ProcessType>
        {
            { "STANDALONE",         ProcessType.Standalone },
            { "IIS_WORKER_PROCESS", ProcessType.IIS },
            { "DOTNET_CORE",        ProcessType.DotNetCore }
        };

        /// <summary>
        /// Reads configuration values once, so the folders, limits and filters built here keep the
        /// values present at construction.
        /// </summary>
        public TraceManager(IAgentLogger logger, IProcessingQueue<byte[]> processingQueue, IProcessingQueue<DetailsBundle> postProcessingQueue,
                            IProcessConfigurationProvider configurationProvider, IDateProvider dateProvider, IAgentConfiguration configuration,
                            IProfilerSampledDataSamplerFactory dataSamplerFactory, CancellationToken token)
        {
            _logger = logger;
            _processingQueue = processingQueue;
            _postProcessingQueue = postProcessingQueue;
            _configurationProvider = configurationProvider;
            _dateProvider = dateProvider;
            _dataSamplerFactory = dataSamplerFactory;
            _token = token;
            _debugFolder = configuration.TraceFolder;
            _localTraceFolder = configuration.LocalInboundTraceFolder;

            _lastCleanupPerformed = dateProvider.UtcNow;
            // Example: a setting of 300 makes a cleanup pass eligible once more than five minutes
            // have passed since the last one.
            _traceCleanupFrequency = TimeSpan.FromSeconds(configuration.LongRunningTraceCleanupFrequencySeconds);
            _maxActiveTraceBuilders = configuration.MaximumActiveTraceBuilders;

            _discardTerminatedTraces = configuration.DiscardTerminatedTraces;

            // The first filter that rejects a bundle ends the check in DeliverCompletedTraces, so
            // later filters never see that bundle.
            _traceCompletionFilters = new List<IBundleFilter>
                                      {
                                          new PayloadStructureFilter(),
                                          new MinimumDurationFilter(configuration.MicrosecondThreshold),
                                          new SnowWhiteFilter(),
                                          new ThreadIdleLoopFilter(),
                                          new StaticResourceWebFilter()
                                      };

            // Both limit filters are checked against the traces of every active builder during
            // each cleanup pass.
            _traceLimitFilters = new List<ITraceFilter>
                                 {
                                     new MaximumCallCountFilter(configuration.MaximumTraceCallCount),
                                     new MaximumTraceDurationFilter(configuration.MaximumTraceDurationMinutes, _dateProvider)
                                 };
        }

        /// <summary>
        /// Counts each bundle taken from a builder in DeliverCompletedTraces, whether it was
        /// delivered or not.
        /// </summary>
        public long TracesProcessed
        {
            get { return _tracesProcessed; }
        }

        /// <summary>
        /// Incremented for every payload handed to CommandParser, including those that parse to
        /// null.
        /// </summary>
        public long CommandsParsed
        {
            get { return _commandsParsed; }
        }

        /// <summary>
        /// Incremented for every command that reached ApplyCallToBuilder, including types with no
        /// Append case such as thread start or discard.
        /// </summary>
        public long CommandsApplied
        {
            get { return _commandsApplied; }
        }

        /// <summary>
        /// Commands dropped because CanCreateAnotherTraceBuilder refused to allow a new builder.
        /// </summary>
        public long CommandsRejectedTraceBuilderLimit
        {
            get { return _commandsRejectedTraceBuilderLimit; }
        }

        /// <summary>
        /// Also incremented by CT_DISCARD_TRACE when the builder reports a discard, not only by
        /// sampling.
        /// </summary>
        public long TracesDiscardedAsProfilerSampled
        {
            get { return _tracesDiscardedAsProfilerSampled; }
        }

        public long TracesDiscardedByFilter
        {
            get { return _tracesDiscardedByFilter; }
        }

        public long TracesDiscardedAsTerminated
        {
            get { return _tracesDiscardedAsTerminated; }
        }

        /// <summary>
        /// Returns the live dictionary instance rather than a copy, so changes made by the command
        /// loop show through it.
        /// </summary>
        public Dictionary<long, ITraceBuilder> ActiveTraces
        {
            get { return _activeTraceBuilders; }
        }

        /// <summary>
        /// Returns the live dictionary of ProcessContext entries keyed by process id.
        /// </summary>
        public Dictionary<int, ProcessContext> MethodCaches
        {
            get { return _processCaches; }
        }

        /// <summary>
        /// Blocks the calling thread until _token is cancelled. Each pass drains the queue until
        /// Dequeue returns null or empty bytes, or until a packet fails IsValidPacket, and then
        /// waits. A failing packet has already been dequeued, so it is dropped, and draining
        /// resumes on the next pass.
        /// </summary>
        public void Execute()
        {
            // Bundle files dropped in the inbound folder are replayed beside the command loop.
            if (!string.IsNullOrEmpty(_localTraceFolder))
            {
                // LongRunning hints the scheduler to give the monitor its own thread, since
                // MonitorForLocalTraceFiles loops and sleeps until cancellation.
                Task.Factory.StartNew(MonitorForLocalTraceFiles, _token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }

            while (!_token.IsCancellationRequested)
            {
                try
                {
                    var bytes = _processingQueue.Dequeue();
                    while (bytes != null && bytes.Length > 0 && IsValidPacket(bytes))
                    {
                        // Byte 2 follows the two-byte length prefix checked by IsValidPacket and
                        // holds the command type.
                        if (bytes[2] == (byte)CommandType.CT_BATCH)
                        {
                            var batchedCommand = new BatchedCommand(bytes);
                            HandleBatchedCommand(batchedCommand);
                        }
                        else
                        {
                            ProcessSingleCommand(bytes);
                        }
                        bytes = _processingQueue.Dequeue(); // pull the next one
                    }
                }
                catch (Exception e)
                {
                    // Any exception ends the current drain but not the loop; the next pass starts
                    // after the wait.
                    _logger.LogException(e);
                }

                // Waits 100 ms, or returns early when the token is cancelled.
                _token.WaitHandle.WaitOne(100);
            }

            _logger.Log("TraceManager stopped");
        }

        /// <summary>
        /// Applies the batches of each process strictly in counter order. Example: the context
        /// expects 5, so batch 5 is applied, the counter becomes 6 and any held batches are
        /// drained. A batch 7 arriving first is held in PendingBatches while fewer than
        /// MAX_PENDING_BATCHES are waiting. Once that limit is reached, the batch is still added,
        /// the context is told to compensate for missing batches, and pending batches are drained.
        /// </summary>
        internal void HandleBatchedCommand(BatchedCommand command)
        {
            // A process with no strategy or no context, such as one whose context FinalizeProcess
            // dropped, is initialised with this batch's counter, so the triggering batch always
            // matches and is applied at once. Reinitialising replaces both the strategy and the
            // context, and any pending batches go with the old context.
            if (!IsKnownProcess(command.ProcessId) || !_processCaches.ContainsKey(command.ProcessId))
            {
                InitializeProcess(command.ProcessId, command.Counter);
                _logger.Log("HandleBatchedCommand", LogLevel.Debug, string.Format("Initializing existing process {0} at batch {1}", command.ProcessId, command.Counter));
            }

            ProcessContext cache = _processCaches[command.ProcessId];
            if (cache.BatchCounter == command.Counter)
            {
                _logger.Log("HandleBatchedCommand", LogLevel.Verbose, string.Format("Received expected batch: {0}", command.Counter));
                ProcessBatchedCommand(command);
                cache.IncrementBatchCounter();
                ProcessPendingCommands(cache);
            }
            else if (cache.BatchCounter != command.Counter && cache.PendingBatches.Count < ProcessContext.MAX_PENDING_BATCHES)
            {
                _logger.Log("HandleBatchedCommand", LogLevel.Warning, string.Format("Out of sequence batch received, expected: {0}, actual: {1}", cache.BatchCounter, command.Counter));
                cache.PendingBatches.Add(command);
            }
            else
            {
                _logger.Log("HandleBatchedCommand", LogLevel.Warning, string.Format("The 'Pending Batches' limit has been reached ({0}/{1}),", cache.PendingBatches.Count, ProcessContext.MAX_PENDING_BATCHES));
                cache.PendingBatches.Add(command);
                cache.CompensateForMissingBatches();
                ProcessPendingCommands(cache);
            }
        }

        /// <summary>
        /// Applies whatever GetPendingCommands yields, removing each batch from PendingBatches and
        /// advancing the counter by one per batch. The result is copied to a list first because the
        /// loop removes items from PendingBatches.
        /// </summary>
        private void ProcessPendingCommands(ProcessContext context)
        {
            var pendingCommands = context.GetPendingCommands().ToList();
            if (pendingCommands.Count > 0)
            {
                foreach (var pendingCommand in pendingCommands)
                {
                    ProcessBatchedCommand(pendingCommand);
                    context.PendingBatches.Remove(pendingCommand);
                    context.IncrementBatchCounter();
                }
            }
        }

        /// <summary>
        /// Walks CommandCount inner commands, each prefixed by a two-byte length that includes the
        /// prefix itself, which is why IsValidPacket accepts the copied slice. Example: commands of
        /// 20 and 30 bytes move offset from 13 to 33 to 63, and a 63-byte payload logs no mismatch.
        /// An invalid inner packet is logged and skipped, but offset has already moved past it.
        /// </summary>
        private void ProcessBatchedCommand(BatchedCommand command)
        {
            try
            {
                var offset = BATCH_STARTING_OFFSET; // Skip the original header
                for (int i = 0; i < command.CommandCount; i++)
                {
                    var commandLength = BitConverter.ToInt16(command.Payload, offset);
                    var commandBytes = new byte[commandLength];
                    Array.Copy(command.Payload, offset, commandBytes, 0, commandLength);
                    offset += commandLength;
                    if (IsValidPacket(commandBytes))
                        ProcessSingleCommand(commandBytes);
                    else
                        _logger.Log("ProcessBatchedCommand", LogLevel.Error, "Invalid packet in batch: " + ByteUtils.GetHexValue(commandBytes));
                }
                // A mismatch is only logged; commands already processed from this batch stay
                // applied.
                if (offset != command.Payload.Length)
                {
                    _logger.Log("ProcessBatchedCommand", LogLevel.Error, String.Format("We missed part of a batch, expected: {0}, actual: {1}", command.Payload.Length, offset));
                }

            }
            catch (Exception e)
            {
                // An exception, such as a length that runs past the payload end and makes
                // Array.Copy throw, stops the rest of this batch; HandleBatchedCommand still
                // advances the batch counter afterwards.
                _logger.LogException(e);
            }
        }

        /// <summary>
        /// A null parse result or a missing builder ends handling once the parse is counted.
        /// Lifecycle commands other than thread start produce no builder, so all their work happens
        /// inside GetTraceBuilder.
        /// </summary>
        private void ProcessSingleCommand(byte[] payload)
        {
            var call = CommandParser.Parse(payload);
            _commandsParsed++;

            if (call == null)
            {
                return;
            }

            var builder = GetTraceBuilder(call);
            if (builder == null)
            {
                return;
            }

            ApplyCallToBuilder(call, builder);
            DeliverCompletedTraces(builder);

            // Cleanup runs only from here, so it happens only while commands keep arriving;
            // elapsed time comes from _dateProvider, while the pass receives the command's own
            // timestamp.
            if (_dateProvider.UtcNow - _lastCleanupPerformed > _traceCleanupFrequency)
            {
                TerminateLongRunningTraces(call.Timestamp);
                _lastCleanupPerformed = _dateProvider.UtcNow;
            }
        }

        /// <summary>
        /// Returns the builder that should receive the call, or null when the command is handled
        /// here or no builder can be created. Ordinary commands find their builder by GetUniqueKey,
        /// and the process and builder are created when missing. A builder found finalized is
        /// replaced, and CT_DISCARD_TRACE then asks the resulting builder to discard its current
        /// trace.
        /// </summary>
        internal ITraceBuilder GetTraceBuilder(ICommand call)
        {
            if (call == null)
            {
                return null;
            }

            ITraceBuilder builder = null;

            switch (call.Type)
            {
                case CommandType.CT_PROCESS_START: // Process and thread start
                    // Creates no builder; the first thread-start or ordinary command for the
                    // process creates one.
                    InitializeProcess(call.ProcessId);
                    break;
                case CommandType.CT_THREAD_START: // New Thread
                    builder = CreateBuilderForThread(call);
                    break;
                case CommandType.CT_THREAD_END: // Thread has completed
                    var key = GetUniqueKey(call);
                    // The key is checked once without the lock and again under it, so finalising
                    // and removal only happen for a key that is still present.
                    if (_activeTraceBuilders.ContainsKey(key))
                    {
                        lock (_traceBuilderLock)
                        {
                            if (_activeTraceBuilders.ContainsKey(key))
                            {
                                // Delivers any completed bundles of that builder before it leaves
                                // the dictionary.
                                FinalizeThread(_activeTraceBuilders[key], call.ThreadId);
                                _activeTraceBuilders.Remove(key);
                            }
                        }
                    }
                    break;
                case CommandType.CT_PROCESS_FREQUENCY:
                    HandleProcessFrequencyCmd(call);
                    break;
                case CommandType.CT_PROCESS_END:
                    FinalizeProcess(call); // Terminates process and its threads
                    break;
                case CommandType.CT_PROCESS_TYPE:
                    HandleProcessTypeCmd(call);
                    break;
                case CommandType.CT_PROFILER_SAMPLING:
                    HandleProfilerSamplingCmd(call);
                    break;
                default:
                    var uniqueKey = GetUniqueKey(call);
                    if (_activeTraceBuilders.ContainsKey(uniqueKey))
                    {
                        builder = _activeTraceBuilders[uniqueKey];
                        // A builder created before the process context existed gets the method
                        // cache once the context is available.
                        if (!builder.HasMethodCache && _processCaches.ContainsKey(call.ProcessId))
                        {
                            // Ensure cache has been set
                            builder.AttachCache(_processCaches[call.ProcessId].MethodCache);
                        }
                    }
                    else
                    {
                        // An unknown process is initialised with batch counter 1 before its first
                        // builder is made.
                        if (!IsKnownProcess(call.ProcessId))
                        {
                            InitializeProcess(call.ProcessId);
                        }
                        builder = CreateBuilderForThread(call);
                    }
                    break;
            }

            // When trace builder has terminated, discard and start a new one if the command is to be applied
            if (builder != null && builder.Finalized)
            {
                // A finalized builder is removed, and the strategy is rebuilt before a new builder
                // is made. For shared-builder processes this creates a fresh
                // MultiThreadedTraceBuilder, because the old factory would hand back the finalized
                // instance again.
                if (_activeTraceBuilders.ContainsKey(builder.UniqueKey))
                {
                    lock (_traceBuilderLock)
                    {
                        if (_activeTraceBuilders.ContainsKey(builder.UniqueKey))
                        {
                            _activeTraceBuilders.Remove(builder.UniqueKey);
                        }
                    }
                }
                ApplyBuilderStrategy(call.ProcessId);
                builder = CreateBuilderForThread(call);
            }

            // Check for manual discard request
            if (builder != null && call.Type == CommandType.CT_DISCARD_TRACE)
            {
                _logger.Log(call.UniqueTraceKeyAsText, LogLevel.Verbose, "Discarding trace due to receiving CT_DISCARD_TRACE call");
                if (builder.DiscardCurrentTrace())
                {
                    // This counter is shared with sampling; when DiscardCurrentTrace returns
                    // false, the counter is left unchanged.
                    _tracesDiscardedAsProfilerSampled++;
                }
            }

            return builder;
        }

        /// <summary>
        /// Casts to the concrete command class by type, so a command whose Type does not match its
        /// class would throw InvalidCastException here. Types without a case, such as
        /// CT_THREAD_START or CT_DISCARD_TRACE, are not appended but are still counted as applied.
        /// </summary>
        internal void ApplyCallToBuilder(ICommand call, ITraceBuilder builder)
        {
            switch (call.Type)
            {
                case CommandType.CT_BEGIN:
                    builder.Append((BeginCallCommand)call);
                    break;
                case CommandType.CT_END:
                    builder.Append((EndCallCommand)call);
                    break;
                case CommandType.CT_METHODINFO:
                    builder.Append((MethodInfoCommand)call);
                    break;
                case CommandType.CT_METHODINFO_2:
                    builder.Append((MethodInfo2Command)call);
                    break;
                case CommandType.CT_EXCEPTION_THROWN:
                    builder.Append((ExceptionRaisedCommand)call);
                    break;
                case CommandType.CT_EXCEPTION_FRAME:
                    builder.Append((UnwindCallCommand)call);
                    break;
                case CommandType.CT_HTTP_INCOMING_INFORMATION:
                    builder.Append((HttpIncomingRequestInformationCommand)call);
                    break;
                case CommandType.CT_HTTP_OUTGOING_INFORMATION:
                    builder.Append((HttpOutgoingRequestInformationCommand)call);
                    break;
                case CommandType.CT_SQL_INFORMATION:
                    builder.Append((SqlInformationCommand)call);
                    break;
            }

            _commandsApplied++;
        }

        /// <summary>
        /// Known means a builder strategy exists. A process can be known yet have no context after
        /// FinalizeProcess, which is why HandleBatchedCommand also checks _processCaches.
        /// </summary>
        private bool IsKnownProcess(int processId)
        {
            return _processBuilderStrategies.ContainsKey(processId);
        }

        /// <summary>
        /// Builds the strategy first, then a fresh context, which replaces any existing one along
        /// with its pending batches and frequency. batchCounter sets the next expected batch
        /// number; commands outside batches use the default of 1.
        /// </summary>
        private void InitializeProcess(int processId, uint batchCounter = 1)
        {
            ApplyBuilderStrategy(processId);
            var configuration = _configurationProvider.GetConfigurationForProcess(processId);
            _processCaches[processId] = new ProcessContext(configuration, _logger, batchCounter);
            // The null-conditional only protects this log line when the provider returns no
            // configuration; ProcessContext receives that value as it is.
            _logger.Log(processId.ToString(), LogLevel.Debug, string.Format("Process detected as {0}", configuration?.ProcessType));
        }

        /// <summary>
        /// Returns null and counts a rejection when capacity is reached. Otherwise it asks the
        /// process strategy for a builder and attaches the method cache if the context has one. The
        /// builder is registered only if its key is not yet present, so a shared process builder
        /// keeps a single TraceStarted subscription and a single entry.
        /// </summary>
        private ITraceBuilder CreateBuilderForThread(ICommand call)
        {
            if (!CanCreateAnotherTraceBuilder())
            {
                _commandsRejectedTraceBuilderLimit++;
                return null;
            }

            ITraceBuilder builder = null;
            var strategy = SelectBuilderStrategy(call.ProcessId);
            builder = strategy(_configurationProvider, GetUniqueKey(call), call.ProcessId, call.ThreadId);

            if (_processCaches.ContainsKey(call.ProcessId) && _processCaches[call.ProcessId].MethodCache != null)
            {
                builder.AttachCache(_processCaches[call.ProcessId].MethodCache);
            }

            if (!_activeTraceBuilders.ContainsKey(builder.UniqueKey))
            {
                // Ensure log is locked for addition *before* adding new trace builder
                lock (_traceBuilderLock)
                {
                    // Each new trace takes the frequency its process context holds when the trace
                    // starts; later changes reach existing traces through
                    // HandleProcessFrequencyCmd.
                    builder.TraceStarted += (e, trace) =>
                    {
                        if (_processCaches.ContainsKey(trace.ProcessId))
                        {
                            trace.Frequency = (long)_processCaches[trace.ProcessId].Frequency;
                        }
                        _logger.Log(builder.UniqueKeyAsText, LogLevel.Verbose, string.Format("Starting new trace, identifier is {0}, frequency is {1}", trace.Key, trace.Frequency));
                    };
                    _activeTraceBuilders.Add(builder.UniqueKey, builder);
                }
            }
            _logger.Log(call.UniqueTraceKeyAsText, LogLevel.Verbose, string.Format("Tracking a new thread, grouped as {0}", builder.UniqueKey));

            return builder;
        }

        /// <summary>
        /// For environments which cannot manage the load of trace builders when set to very high
        /// </summary>
        private bool CanCreateAnotherTraceBuilder()
        {
            // Shortcut for the default case (when limit is maximum integer value)
            if (_maxActiveTraceBuilders == int.MaxValue || _activeTraceBuilders.Count < _maxActiveTraceBuilders)
            {
                return true;
            }

            // If we're at capacity and there are completed traces builders, clean them up
            if (_activeTraceBuilders.Count >= _maxActiveTraceBuilders)
            {
                // Example: a limit of 100 with 100 active builders, 3 of them finalized, removes
                // those 3 and leaves 97, so the method returns true; with none finalized, it
                // returns false.
                var completedTraceBuilders = _activeTraceBuilders.Where(b => b.Value.Finalized).ToList();
                lock (_traceBuilderLock)
                {
                    foreach (var completedTrace in completedTraceBuilders)
                    {
                        _activeTraceBuilders.Remove(completedTrace.Key);
                    }
                }
            }
            return _activeTraceBuilders.Count < _maxActiveTraceBuilders;
        }

        /// <summary>
        /// IIS, .NET Core through Node.js, and IIS Express processes key traces per thread
        /// (UniqueTraceKey); all other types group every thread of a process under
        /// UniqueProcessKey. This must match ApplyBuilderStrategy, which uses the same type test.
        /// </summary>
        private long GetUniqueKey(ICommand command)
        {
            // Process of IIS worker and Dotnet Core should have their processId
            var processType = _configurationProvider.GetProcessTypeById(command.ProcessId);
            // The range test depends on the declared order of ProcessType members, so a type
            // declared between DotNetCore and NodeJS would be keyed per thread. The type comes
            // from the provider, so a CT_PROCESS_TYPE update changes the key computed for later
            // commands of the same process.
            if (processType == ProcessType.IIS ||
                (processType >= ProcessType.DotNetCore && processType <= ProcessType.NodeJS) ||
                processType == ProcessType.IISExpress)
            {
                return command.UniqueTraceKey;
            }
            return command.UniqueProcessKey;
        }

        /// <summary>
        /// Per-thread types get a factory that builds a new SingleThreadedTraceBuilder on each
        /// call. Other types get one MultiThreadedTraceBuilder created here, keyed by the process
        /// id with thread id 0, plus a factory that ignores its arguments and returns that
        /// instance, so every thread of the process shares it. Calling this again replaces the
        /// shared instance.
        /// </summary>
        private void ApplyBuilderStrategy(int processId)
        {
            var processType = _configurationProvider.GetProcessTypeById(processId);

            if (processType == ProcessType.IIS || (processType >= ProcessType.DotNetCore && processType <= ProcessType.NodeJS) || processType == ProcessType.IISExpress)
            {
                _processBuilderStrategies[processId] = (provider, uniqueKey, pId, tId) => new SingleThreadedTraceBuilder<HttpTraceDetails>(provider, uniqueKey, pId, tId);
            }
            else
            {
                var builder = new MultiThreadedTraceBuilder<TraceDetails>(_configurationProvider, processId, processId, 0);
                _processBuilderStrategies[processId] = (provider, uniqueKey, pId, tId) => builder;
            }
        }

        /// <summary>
        /// Creates the strategy on first use, so CreateBuilderForThread finds one even for a
        /// process that was never initialised.
        /// </summary>
        private Func<IProcessConfigurationProvider, long, int, int, ITraceBuilder> SelectBuilderStrategy(int processId)
        {
            if (!_processBuilderStrategies.ContainsKey(processId))
            {
                ApplyBuilderStrategy(processId);
            }
            return _processBuilderStrategies[processId];
        }

        /// <summary>
        /// Finalizes and delivers every builder of the process, then removes those builders and the
        /// process context. Keys are collected first because removing from a Dictionary while
        /// enumerating it throws InvalidOperationException. The strategy entry stays, so the
        /// process remains known.
        /// </summary>
        private void FinalizeProcess(ICommand call)
        {
            List<long> keys = null;
            foreach (var builder in _activeTraceBuilders)
            {
                if (builder.Value != null && builder.Value.ProcessId == call.ProcessId)
                {
                    FinalizeBuilder(builder.Value);
                    if (keys == null)
                    {
                        keys = new List<long>();
                    }
                    keys.Add(builder.Value.UniqueKey);
                }
            }

            if (keys != null)
            {
                lock (_traceBuilderLock)
                {
                    foreach (var key in keys)
                    {
                        _activeTraceBuilders.Remove(key);
                    }
                }
            }

            if (_processCaches.ContainsKey(call.ProcessId))
            {
                _processCaches.Remove(call.ProcessId);
            }
            _logger.Log(call.ProcessId.ToString(), LogLevel.Debug, string.Format("Process {0} has exited", call.ProcessId));
        }

        private void FinalizeThread(ITraceBuilder traceBuilder, int threadId)
        {
            // && binds tighter than ||, so this returns for a null builder or for a finalized one
            // with nothing left to deliver; a finalized builder that still has completed bundles
            // goes on to delivery.
            if (traceBuilder == null || traceBuilder.Finalized && !traceBuilder.HasCompletedBundles)
            {
                return;
            }

            _logger.Log(traceBuilder.UniqueKeyAsText, LogLevel.Debug, string.Format("Finalizing thread, group is {0}", traceBuilder.UniqueKey));
            traceBuilder.FinalizeThread(threadId, true);
            DeliverCompletedTraces(traceBuilder);
        }

        /// <summary>
        /// Unlike FinalizeThread, this finalizes every thread of the builder, as needed when a
        /// whole process ends.
        /// </summary>
        private void FinalizeBuilder(ITraceBuilder traceBuilder)
        {
            if (traceBuilder == null)
            {
                return;
            }

            _logger.Log(traceBuilder.UniqueKeyAsText, LogLevel.Debug, string.Format("Finalizing all threads for builder {0}", traceBuilder.UniqueKey));
            traceBuilder.FinalizeAll();
            DeliverCompletedTraces(traceBuilder);
        }

        /// <summary>
        /// Sampling state lives in the data sampler factory, keyed by process id; the check avoids
        /// repeating the set and its log line.
        /// </summary>
        private void HandleProfilerSamplingCmd(ICommand call)
        {
            // Disable profiler reporting when applications begins to be profiler sampled, can do this 
            // indefinitely as it's something done per launch of the application
            if (!_dataSamplerFactory.IsProfilerSampling(call.ProcessId))
            {
                _logger.Log(call.UniqueTraceKeyAsText, LogLevel.Verbose, string.Format("Setting process {0} to being profiler sampled", call.ProcessId));
                _dataSamplerFactory.SetProfilerSampling(call.ProcessId);
            }
        }

        /// <summary>
        /// Resolves the technology and process-type strings to a ProcessType and stores it in the
        /// provider. ".NET" goes through _dotNetProcessTypeMap, "Ruby" and "Node.js" map directly,
        /// and anything else, including an unmapped .NET type, logs an error. Existing builders and
        /// strategies are not rebuilt here; the new type affects keys computed from now on and the
        /// next ApplyBuilderStrategy call for the process.
        /// </summary>
        private void HandleProcessTypeCmd(ICommand call)
        {
            ProcessType? newProcessType = null;
            // A command of another class that carries this type is ignored without logging.
            var processTypeCmd = call as ProcessTypeCommand;
            if (processTypeCmd != null)
            {
                if (processTypeCmd.TechnologyType == ".NET")
                {
                    if (_dotNetProcessTypeMap.ContainsKey(processTypeCmd.ProcessType))
                        newProcessType = _dotNetProcessTypeMap[processTypeCmd.ProcessType];
                }
                else if (processTypeCmd.TechnologyType == "Ruby")
                    newProcessType = ProcessType.Ruby;
                else if (processTypeCmd.TechnologyType == "Node.js")
                    newProcessType = ProcessType.NodeJS;

                if (newProcessType.HasValue)
                {
                    var currentProcessType = _configurationProvider.GetProcessTypeById(processTypeCmd.ProcessId);
                    // An unchanged type returns before logging, so repeated announcements leave no
                    // log entry.
                    if (currentProcessType == newProcessType)
                    {
                        return;
                    }

                    _logger.Log(GetUniqueKey(call).ToString(), LogLevel.Debug, string.Format("Applying update of 'ProcessType' for process {0} from {1} to {2}", processTypeCmd.ProcessId, currentProcessType, newProcessType.Value));
                    _configurationProvider.SetProcessTypeById(processTypeCmd.ProcessId, newProcessType.Value);
                }
                else
                {
                    _logger.Log(GetUniqueKey(call).ToString(), LogLevel.Error, string.Format("Unable to update 'ProcessType' from cmd, ProcessId: {0}, Technology: '{1}', ProcessType: '{2}'", processTypeCmd.ProcessId, processTypeCmd.TechnologyType, processTypeCmd.ProcessType));
                }
            }
        }

        /// <summary>
        /// Creates the process context if needed, then stores the new frequency there for traces
        /// that start later. It also copies the frequency onto every current trace of that
        /// process's builders. An unchanged frequency returns early.
        /// </summary>
        private void HandleProcessFrequencyCmd(ICommand call)
        {
            var freqCmd = call as ProcessFrequencyCommand;
            if (freqCmd != null)
            {
                if (!_processCaches.ContainsKey(call.ProcessId))
                {
                    InitializeProcess(call.ProcessId);
                }

                if (_processCaches[call.ProcessId].Frequency == freqCmd.Frequency)
                {
                    return;
                }

                _logger.Log(GetUniqueKey(call).ToString(), LogLevel.Debug, string.Format("Applying frequency update for process {0} from {1} to {2}", freqCmd.ProcessId, _processCaches[call.ProcessId].Frequency, freqCmd.Frequency));
                _processCaches[call.ProcessId].Frequency = freqCmd.Frequency;
                // Only this process's active builders receive the new frequency.
                foreach (var builder in _activeTraceBuilders)
                {
                    if (builder.Value == null || builder.Value.ProcessId != call.ProcessId)
                    {
                        continue;
                    }
                    foreach (var details in builder.Value.CurrentTraces)
                    {
                        if (details != null)
                        {
                            details.Frequency = (long)freqCmd.Frequency;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ends one thread's trace with the reason given by the limit filter and the timestamp
        /// passed to the cleanup pass, then delivers whatever that completed.
        /// </summary>
        private void TerminateThreadTrace(ITraceBuilder traceBuilder, int threadId, TerminationReason terminationReason, long timestamp)
        {
            if (traceBuilder == null)
            {
                return;
            }

            _logger.Log(traceBuilder.UniqueKeyAsText, LogLevel.Debug, string.Format("Terminating thread, group is {0}, reason is {1}", traceBuilder.UniqueKey, terminationReason));
            traceBuilder.TerminateThread(threadId, terminationReason, timestamp);
            DeliverCompletedTraces(traceBuilder);
        }

        /// <summary>
        /// Every completed bundle is counted as processed. A bundle goes to the post-processing
        /// queue unless a completion filter rejects it, or unless it was terminated while
        /// _discardTerminatedTraces is set. A null filter result counts as acceptance.
        /// </summary>
        internal void DeliverCompletedTraces(ITraceBuilder traceBuilder)
        {
            if (traceBuilder.HasCompletedBundles)
            {
                foreach (var bundle in traceBuilder.GetCompletedBundles())
                {
                    var deliver = true;

                    foreach (var completionFilter in _traceCompletionFilters)
                    {
                        var result = completionFilter.Accept(bundle);
                        if (result != null && !result.Success)
                        {
                            _logger.Log(bundle.Key, LogLevel.Verbose, "Discarding trace due to: " + result.Reason + " (" + completionFilter.Name + ")");
                            _tracesDiscardedByFilter++;
                            deliver = false;

                            // Only filters that ask for it get the rejected bundle written to the
                            // debug folder.
                            if (!completionFilter.SaveDebugOutputOnFailure) break;

                            PersistInvalidPayload(bundle);
                            break;
                        }
                    }

                    // Terminated bundles are written to the debug folder whenever one is
                    // configured, whether they are delivered or not.
                    if (bundle.PrimaryTrace.TerminationReason != TerminationReason.NotTerminated)
                    {
                        PersistInvalidPayload(bundle);
                        if (_discardTerminatedTraces)
                        {
                            _tracesDiscardedAsTerminated++;
                            deliver = false;
                        }
                    }

                    _tracesProcessed++;
                    if (deliver)
                    {
                        _postProcessingQueue.Enqueue(bundle);
                    }
                }
            }
        }

        /// <summary>
        /// Example: the key "a:b:c" is written as "a-b-c.invalid", because colons are not allowed
        /// in Windows file names. Only IOException is caught here; other exceptions propagate to
        /// the caller.
        /// </summary>
        private void PersistInvalidPayload(DetailsBundle bundle)
        {
            if (string.IsNullOrEmpty(_debugFolder))
            {
                return;
            }

            try
            {
                string path = Path.Combine(_debugFolder, bundle.Key.Replace(":", "-") + ".invalid");
                _logger.Log("Persisting output to " + path);
                File.WriteAllBytes(path, bundle.ToBytes());
            }
            catch (IOException e)
            {
                _logger.LogException(e);
            }
        }

        /// <summary>
        /// Example: a 40-byte array passes only when its first two bytes, read in the machine's
        /// byte order as a 16-bit integer, equal 40.
        /// </summary>
        private static bool IsValidPacket(byte[] payload)
        {
            return BitConverter.ToInt16(payload, 0) == payload.Length;
        }

        /// <summary>
        /// As a precaution against memory overflow issues, parse the current set of traces and 
        /// force completion of any builder that has exceeded set parameters, such as maximum
        /// duration or call count
        /// </summary>
        internal void TerminateLongRunningTraces(long timestamp)
        {
            try
            {
                var stopwatch = new Stopwatch();
                stopwatch.Start();
                var terminationCount = 0;
                // Works on a list copy of the entries, so the loop does not enumerate the
                // dictionary itself while builders terminate traces and deliver bundles.
                var builders = _activeTraceBuilders.ToList();

                foreach (var b in builders)
                {
                    if (b.Value != null)
                    {
                        var traces = b.Value.CurrentTraces;
                        // Each filter scans the builder's traces in order and terminates only the
                        // first trace it rejects. One pass therefore ends at most one trace per
                        // filter per builder, which is two with the two limit filters.
                        foreach (var filter in _traceLimitFilters)
                        {
                            foreach (var t in traces)
                            {
                                // A null or finalized trace ends this filter's scan, so traces
                                // after it are not checked in this pass.
                                if (t == null || t.Finalized)
                                {
                                    // skip until they get initialized and from the first terminated trace
                                    break;
                                }

                                var result = filter.Accept(t);
                                if (result != null && !result.Success)
                                {
                                    _logger.Log(b.Value.UniqueKeyAsText, LogLevel.Info, string.Format("Forcing finalize of trace builder {0} due to reaching threshold: {1}", b.Key, result.Reason));
                                    TerminateThreadTrace(b.Value, t.ThreadId, result.TerminationReason, timestamp);
                                    terminationCount++;
                                    break;
                                }
                            }
                        }
                    }
                }
                stopwatch.Stop();

                if (terminationCount > 0)
                {
                    _logger.LogDebug(string.Format("Terminated {0} long running traces, took {1}ms", terminationCount, stopwatch.ElapsedMilliseconds));
                }
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
        }

        /// <summary>
        /// Every ten seconds, each file in the folder is parsed as a bundle, given the API key from
        /// the configuration returned for process id -1, and queued straight to post-processing
        /// without the completion filters. The finally block deletes each file, so a file that
        /// fails to parse is removed too.
        /// </summary>
        private void MonitorForLocalTraceFiles()
        {
            while (!_token.IsCancellationRequested)
            {
                foreach (var file in Directory.GetFiles(_localTraceFolder))
                {
                    try
                    {
                        var bundle = DetailsBundle.Parse(File.ReadAllBytes(file));
                        if (bundle != null)
                        {
                            var config = _configurationProvider.GetConfigurationForProcess(-1);
                            bundle.ResetApiKey(config.ApiKey);
                            _logger.Log("Queuing bundle " + bundle.Key + " loaded from local file: " + file);
                            _postProcessingQueue.Enqueue(bundle);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogException(e);
                    }
                    finally
                    {
                        File.Delete(file);
                    }
                }

                Thread.Sleep(new TimeSpan(0, 0, 10));
            }
        }

        /// <summary>
        /// Writes each current trace of every active builder as a .fragment file, one folder per
        /// builder, under the given folder or a new random folder in the temp path. Returns the
        /// folder used, or null if anything outside the per-fragment writes fails; a failing
        /// fragment is logged and skipped. The builder and trace lists are copied before writing.
        /// </summary>
        public string DebugDump(string dumpFolderPath)
        {
            try
            {
                if (string.IsNullOrEmpty(dumpFolderPath))
                {
                    // Example: a random name "abcd1234.xyz" becomes "abcd1234." after
                    // ChangeExtension with an empty extension, and removing the dots leaves
                    // "abcd1234".
                    dumpFolderPath = Path.Combine(Path.GetTempPath(), Path.ChangeExtension(Path.GetRandomFileName(), string.Empty)).Replace(".", string.Empty);
                }
                if (!Directory.Exists(dumpFolderPath))
                {
                    Directory.CreateDirectory(dumpFolderPath);
                }

                var builders = _activeTraceBuilders.Select(b => b.Value).ToList();
                foreach (var builder in builders)
                {
                    var builderFolder = Path.Combine(dumpFolderPath, builder.UniqueKeyAsText.Replace(":", "-"));
                    if (!Directory.Exists(builderFolder))
                    {
                        Directory.CreateDirectory(builderFolder);
                    }

                    var traces = new List<ITraceDetails>(builder.CurrentTraces);
                    foreach (var details in traces)
                    {
                        if (details == null)
                        {
                            continue;
                        }
                        var fragmentPath = Path.Combine(builderFolder, details.Key.Replace(":", "-") + ".fragment");

                        try
                        {
                            File.WriteAllBytes(fragmentPath, TraceDetailsWriter.Write(details, TraceDetailsSchemaManager.DefaultVersion));
                        }
                        catch (Exception e2)
                        {
                            _logger.LogException(e2);
                        }
                    }
                }

                return dumpFolderPath;
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }

            return null;
        }

        /// <summary>
        /// Overrides the configured DiscardTerminatedTraces value; the new setting applies to
        /// bundles delivered after the call.
        /// </summary>
        internal void SetDiscardTerminatedTraces(bool discardTerminatedTraces)
        {
            _discardTerminatedTraces = discardTerminatedTraces;
        }
    }
}
