/*
 * Chains the trace stages for tests from Input to Output. The trace manager feeds thread
 * detection, then correlation, post-processing, live blacklisting and sampling, and each stage
 * reads one queue and writes the next. Every stage runs as a long-running task on one shared
 * cancellation token, which Dispose cancels. Tests register processes in TestProcesses before
 * construction, feed packets with Send or build a thread's calls with TraceScript, and collect
 * bundles with Delivered.
 */
using System.Collections.Specialized;
using System.Text;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Common.Interfaces.Utilities;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Model.WireProtocol;
using Mindscape.SyroRia.Queue;
using Mindscape.SyroRia.Sampling;
using Mindscape.SyroRia.Services;
using Mindscape.SyroRia.Services.Blacklist;
using Mindscape.SyroRia.Trace;
using Mindscape.SyroRia.Trace.PostProcess;
using VariableInfo = Mindscape.Elrolix.APM.Messages.Binary.VariableInfo;

namespace SyroRia.Tests;

/// <summary>
/// The trace pipeline joined as WorkerHost joins it, from the trace manager's input queue to the
/// transmission manager's; receivers and transmitters are left out.
/// </summary>
sealed class Pipeline : IDisposable
{
    readonly CancellationTokenSource _stop = new();
    public readonly ProcessingQueue Input = new();
    public readonly PostProcessingQueue ThreadDetectionInput;
    public readonly BatchQueue Output = new();
    public readonly TestLogger Logger = new();
    public readonly TestProcesses Processes;
    public readonly TraceManager TraceManager;
    public readonly SamplingWorker Sampling;
    public readonly string Folder = Directory.CreateTempSubdirectory("pipeline").FullName;

    /// <param name="processes">Configurations that must be known before the stages start.</param>
    public Pipeline(IDateProvider dates = null, TestProcesses processes = null, params (string Key, string Value)[] settings)
    {
        // Without given processes or dates, an empty process list and the shared system date
        // provider are used.
        Processes = processes ?? new();
        dates ??= DateProviderFactory.Instance;
        // Traces, settings and blacklist files all go under the temporary Folder, which Dispose
        // deletes.
        var appSettings = new NameValueCollection { { "TraceFolder", Path.Combine(Folder, "traces") }, { "SettingsDirectoryPath", Folder }, { "BlacklistDirectoryPath", Folder } };
        // Given settings override these defaults through the indexer, so a repeated key keeps its
        // last value.
        foreach (var (key, value) in settings) appSettings[key] = value;
        var configuration = new AgentConfiguration(appSettings);
        Directory.CreateDirectory(configuration.TraceFolder);
        var token = _stop.Token;

        // The bounded queues share the configured maximum length. The correlation queue takes no
        // length.
        ThreadDetectionInput = new PostProcessingQueue(configuration.MaximumInternalQueueLength);
        var correlationInput = new CorrelationQueue();
        var postProcessingInput = new PostProcessingQueue(configuration.MaximumInternalQueueLength);
        var liveBlacklistingInput = new PostProcessingQueue(configuration.MaximumInternalQueueLength);
        var samplingInput = new PostProcessingQueue(configuration.MaximumInternalQueueLength);

        var settingsStore = new AgentSettingsStore(new SettingsFileStore(Folder), Logger);
        var samplers = new DataSamplerFactory(Processes, settingsStore, dates, token);
        var tagger = new TraceTagger(dates, Logger, 1800);
        tagger.AddTagPairSource(new SystemTagPairSource(Processes));

        // Sampling writes straight to Output, the end of the chain, and is kept in a field so
        // tests can reach it.
        Sampling = new SamplingWorker(samplingInput, Output, samplers, tagger, Logger, token);
        var correlation = new ThreadCorrelationWorker(correlationInput, postProcessingInput, Logger, dates, token);
        TraceManager = new TraceManager(Logger, Input, ThreadDetectionInput, Processes, dates, configuration, samplers, token);

        var analyzer = new LiveBlacklistTraceAnalyzer();
        analyzer.AddEvaluator(new MethodCallDurationEvaluator(configuration.QuickMethodDurationMicroseconds, configuration.QuickMethodCounter));
        var blacklistWriter = new BlacklistFileWriterService(configuration.BlacklistDirectoryPath, Logger, settingsStore, configuration.LiveBlacklistingEnabled);
        // Stages start from the end of the chain backwards, so each consumer's task starts before
        // its producer's.
        Run(new LiveBlacklistWorker(liveBlacklistingInput, samplingInput, analyzer, Processes, settingsStore, blacklistWriter, Logger, token).Execute);
        Run(Sampling.Execute);
        Run(new PostProcessingWorker(postProcessingInput, liveBlacklistingInput, Logger, configuration, token).Execute);
        Run(new ThreadDetectionWorker(ThreadDetectionInput, correlationInput, Logger, configuration, token).Execute);
        Run(correlation.Execute);
        Run(TraceManager.Execute);
    }

    /// <summary>
    /// LongRunning asks the scheduler for a dedicated thread, so a stage's blocking loop doesn't
    /// hold a pool thread. A token that is already cancelled keeps the task from starting.
    /// </summary>
    void Run(Action stage) => Task.Factory.StartNew(stage, _stop.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    public void Send(params byte[][] packets)
    {
        foreach (var packet in packets) Input.Enqueue(packet);
    }

    /// <summary>
    /// Waits until the output holds the given number of bundles, then a moment longer so that a
    /// bundle too many would show.
    /// </summary>
    public List<DetailsBundle> Delivered(int count)
    {
        var result = new List<DetailsBundle>();
        // Polls every 20 ms until count bundles arrive or 15 seconds pass. On timeout fewer
        // bundles come back, and the caller's count check reports that.
        for (var deadline = DateTime.UtcNow.AddSeconds(15); result.Count < count && DateTime.UtcNow < deadline;)
        {
            var bundle = Output.Dequeue();
            if (bundle != null) result.Add(bundle); else Thread.Sleep(20);
        }
        // The extra 300 ms lets a surplus bundle reach Output, so a test expecting 2 bundles that
        // receives 3 sees all 3.
        Thread.Sleep(300);
        for (DetailsBundle more; (more = Output.Dequeue()) != null;) result.Add(more);
        return result;
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Stages may still hold files open after cancelling, so IOException from the delete is
        // ignored.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

sealed class TestLogger : IAgentLogger
{
    public readonly List<Exception> Exceptions = new();
    public string AgentId { set { } }
    public LogLevel LogLevel { get; set; }
    public void Log(string message) { }
    public void LogDebug(string message) { }
    /// <summary>
    /// Stages report from their own threads, so each addition takes the list's lock.
    /// </summary>
    public void LogException(Exception exception) { lock (Exceptions) Exceptions.Add(exception); }
    public void Log(string key, LogLevel level, string message) { }
    public void AddTag(string tag) { }
    public void AddCustomData(string key, string value) { }
}

/// <summary>
/// Process monitor of the tests: the configuration and type set for each process id.
/// </summary>
sealed class TestProcesses : IProcessConfigurationProvider
{
    readonly System.Collections.Concurrent.ConcurrentDictionary<int, ProcessConfiguration> _configurations = new();

    /// <summary>
    /// Each process gets the API key key-&lt;id&gt;, which matches the key TraceScript puts on its
    /// traces, and the identifier shop. Adding an id again replaces its configuration.
    /// </summary>
    public ProcessConfiguration Add(int processId, ProcessType type) =>
        _configurations[processId] = new ProcessConfiguration { ProcessType = type, ApiKey = "key-" + processId, Identifier = "shop" };

    public IProcessConfiguration GetConfigurationForProcess(int processId) => _configurations.GetValueOrDefault(processId);
    /// <summary>
    /// Unknown ids give a null configuration and count as Standalone. SetProcessTypeById instead
    /// throws for an id never added.
    /// </summary>
    public ProcessType GetProcessTypeById(int processId) => _configurations.GetValueOrDefault(processId)?.ProcessType ?? ProcessType.Standalone;
    public void SetProcessTypeById(int processId, ProcessType processType) => _configurations[processId].ProcessType = processType;
    public string GetProcessNameById(int processId) => "shop";
}

/// <summary>
/// The system clock moved on by Shift.
/// </summary>
sealed class ShiftedDates : DateProvider, IDateProvider
{
    public TimeSpan Shift;
    /// <summary>
    /// The class re-implements IDateProvider, so calls through that interface get this shifted
    /// value. A caller holding the object as DateProvider still gets the unshifted clock.
    /// </summary>
    public new DateTime UtcNow => base.UtcNow + Shift;
}

/// <summary>
/// One thread's trace recorded call by call, as the trace builder records profiler commands.
/// </summary>
sealed class TraceScript
{
    public readonly HttpTraceDetails Trace;
    readonly Stack<int> _open = new();
    /// <summary>
    /// Each Enter adds 1000 and each Exit adds 100000 before stamping. Starting at 0, Enter stamps
    /// 1000 and its Exit stamps 101000.
    /// </summary>
    public long Time;

    public TraceScript(int processId, int threadId, long time)
    {
        Trace = new HttpTraceDetails(processId, threadId, 1, "key-" + processId);
        Time = time;
    }

    public TraceScript Enter(string className, string methodName, ulong instance = 0, params object[] arguments)
    {
        var method = new ProfiledMethodInfo { ClassName = className, MethodName = methodName };
        Trace.Add(method);
        var call = new ProfiledMethodCall { FunctionId = method.FunctionId, InstanceId = instance, Timestamp = Time += 1000, Arguments = arguments.Select(Var).ToList() };
        Trace.Add(call);
        Trace.Push(call);
        // The function id is kept so Exit closes the innermost open call. Exit with nothing open
        // throws from the empty stack.
        _open.Push(method.FunctionId);
        return this;
    }

    public TraceScript Exit(object returnValue = null)
    {
        Trace.Pop(_open.Pop(), false, Time += 100_000, returnValue == null ? null : Var(returnValue));
        return this;
    }

    /// <summary>
    /// Records a call with no children and no return value.
    /// </summary>
    public TraceScript Call(string className, string methodName, ulong instance = 0, params object[] arguments) =>
        Enter(className, methodName, instance, arguments).Exit();

    public DetailsBundle Bundle(ProcessType processType) => new(Trace) { ProcessType = processType };

    /// <summary>
    /// A value as the profiler reports it: strings, pointers (long) and objects holding values.
    /// </summary>
    public static VariableInfo Var(object value)
    {
        if (value is VariableInfo variable) return variable;
        // Strings become string variables, and every other value, ints and bools included, is
        // tagged as a long.
        var result = new VariableInfo { Type = value is string ? VariableType.VT_STRING : VariableType.VT_LONG };
        result.AddValue(value);
        return result;
    }

    public static VariableInfo Object(VariableType type, params object[] members)
    {
        // Members are wrapped one by one through Var, so VariableInfo members are kept as they
        // are. The type argument is always string.
        var result = new VariableInfo { Type = type, TypeArgument = VariableType.VT_STRING };
        foreach (var member in members) result.AddValue(Var(member));
        return result;
    }
}
