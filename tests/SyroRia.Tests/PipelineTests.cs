/*
 * End-to-end tests that push profiler commands through a Pipeline harness and check what reaches
 * the sampling output, the trace manager and the trace folder. Each test builds a pipeline and
 * registers processes with a type or sampling settings. It then sends commands built by the Wire
 * helpers, or enqueues scripted bundles, and asserts on the delivered bundles, the logger or the
 * files written. Tests that depend on ordering poll with WaitFor until the trace manager reports
 * how many commands it has applied.
 */
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Converters;
using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Model.Binary;
using Mindscape.SyroRia.Model.WireProtocol;
using Xunit;
using static SyroRia.Tests.Wire;

namespace SyroRia.Tests;

public class PipelineTests
{
    /// <summary>
    /// All timestamps are multiples of this unit. For example, a call that begins at Second and
    /// ends at 4 * Second is expected to last 3 * Second.
    /// </summary>
    const long Second = 10_000_000;

    [Fact]
    public void ProfilerCommandsOfAProcessBecomeOneTaggedBundleAtTheSamplingOutput()
    {
        using var pipeline = new Pipeline();
        // This registration supplies the api key and process type that the bundle is expected to
        // carry.
        pipeline.Processes.Add(100, ProcessType.Standalone);
        // Thread 7 runs Load nested inside Get. The 20_000_000 frequency sent for process 100 is
        // expected to become the trace frequency.
        pipeline.Send(
            Command(CommandType.CT_PROCESS_START, 100),
            Command(CommandType.CT_PROCESS_FREQUENCY, 100, body: w => w.Write(20_000_000UL)),
            MethodInfo(100, 1, "Shop.Orders", "Get"),
            MethodInfo(100, 2, "Shop.Orders", "Load"),
            Begin(100, 7, 1, Second), Begin(100, 7, 2, 2 * Second),
            // Another process's frequency leaves this process's trace as it is.
            Command(CommandType.CT_PROCESS_FREQUENCY, 101, body: w => w.Write(30_000_000UL)),
            End(100, 7, 2, 3 * Second), End(100, 7, 1, 4 * Second),
            Command(CommandType.CT_THREAD_END, 100, 7),
            Command(CommandType.CT_PROCESS_END, 100));

        // Assert.Single fails if the thread end and process end together produce more than one
        // bundle.
        var bundle = Assert.Single(pipeline.Delivered(1));
        Assert.Equal(("key-100", 100, ProcessType.Standalone), (bundle.ApiKey, bundle.ProcessId, bundle.ProcessType));
        var trace = bundle.PrimaryTrace;
        // Get begins at Second and ends at 4 * Second, giving 3 * Second; the display name joins
        // the class and method names.
        Assert.Equal(("Shop.Orders.Get", 7, 3 * Second, 20_000_000L), (trace.DisplayName, trace.ThreadId, trace.Duration, trace.Frequency));
        Assert.Equal(2, trace.Calls.OfType<ProfiledMethodCall>().Count());
        Assert.True(trace.Tags.Contains("MachineName:" + Environment.MachineName) && trace.Tags.Contains("ProcessName:shop"));
        Assert.Empty(pipeline.Logger.Exceptions);
    }

    [Fact]
    public void BatchesAreSplitAndAppliedInCounterOrderAlsoForAProcessWithoutConfiguration()
    {
        using var pipeline = new Pipeline();
        // Process 200 is never registered, yet its trace is still expected to carry the
        // ProcessName tag. The batch with counter 2 arrives first, but batch 1's method infos and
        // begins must be applied before its ends.
        pipeline.Send(
            Command(CommandType.CT_PROCESS_START, 200),
            Batch(200, 2, End(200, 3, 2, 2 * Second), End(200, 3, 1, 3 * Second)),
            Batch(200, 1, MethodInfo(200, 1, "Shop.Cart", "Add"), MethodInfo(200, 2, "Shop.Cart", "Save"), Begin(200, 3, 1, 0), Begin(200, 3, 2, Second)));

        // Add runs from 0 to 3 * Second, so the duration is 3 * Second.
        var trace = Assert.Single(pipeline.Delivered(1)).PrimaryTrace;
        Assert.Equal(("Shop.Cart.Add", 3 * Second), (trace.DisplayName, trace.Duration));
        Assert.Equal(new[] { "Add", "Save" }, trace.Calls.OfType<ProfiledMethodCall>().Select(c => trace.FindMethodInfo(c.FunctionId).MethodName));
        Assert.True(trace.Tags.Contains("ProcessName:shop"));
        Assert.Empty(pipeline.Logger.Exceptions);
    }

    [Fact]
    public void WorkOnAThreadWhoseTraceCompletedGoesIntoANewTraceOfTheSameRequest()
    {
        using var pipeline = new Pipeline();
        pipeline.Processes.Add(150, ProcessType.Standalone);
        // Thread 1 runs A from 0 to 2 * Second and then C from 3 * Second, after A's trace has
        // completed. Thread 2 runs B from Second to 5 * Second.
        pipeline.Send(MethodInfo(150, 1, "Shop.Jobs", "A"), MethodInfo(150, 2, "Shop.Jobs", "B"), MethodInfo(150, 3, "Shop.Jobs", "C"),
            Begin(150, 1, 1, 0), Begin(150, 2, 2, Second), End(150, 1, 1, 2 * Second),
            Begin(150, 1, 3, 3 * Second), End(150, 1, 3, 4 * Second), End(150, 2, 2, 5 * Second));

        var bundle = Assert.Single(pipeline.Delivered(1));
        string Names(ITraceDetails t) => string.Join(",", t.Calls.OfType<ProfiledMethodCall>().Select(c => t.FindMethodInfo(c.FunctionId).MethodName));
        Assert.Equal("A", Names(bundle.PrimaryTrace));
        // C is expected in a thread trace of the same bundle after B, not in the primary trace
        // with A.
        Assert.Equal(new[] { "B", "C" }, bundle.ThreadTraces.Select(Names));
    }

    [Fact]
    public void AnAspNetCoreRequestOverTwoThreadsIsJoinedAndItsHttpDetailsQueriesAndExternalCallsExtracted()
    {
        using var pipeline = new Pipeline();
        pipeline.Processes.Add(700, ProcessType.DotNetCore);
        // The Kestrel feature getters below return the verb, path and status code that the HTTP
        // trace is expected to show.
        const string Kestrel = "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.HttpProtocol", Feature = "Microsoft.AspNetCore.Http.Features.IHttpRequestFeature.";
        const string Sql = "System.Data.SqlClient.Sql", Task = "System.Threading.Tasks.Task", Client = "System.Net.Http.HttpClient", Oracle = "Oracle.DataAccess.Client.Oracle";
        // Connection objects 600 and 610 are linked to commands 500 and 510 through
        // set_Connection. The Oracle descriptor is expected to yield host ora1 and database sales.
        var request = new TraceScript(700, 10, 0)
            .Enter("Microsoft.AspNetCore.Hosting.Internal.HostingApplication", "ProcessRequestAsync")
            .Enter(Kestrel, Feature + "get_Method").Exit("GET")
            .Enter(Kestrel, Feature + "get_Path").Exit("/orders/7")
            .Enter(Kestrel, "Microsoft.AspNetCore.Http.Features.IHttpResponseFeature.get_StatusCode").Exit(404)
            .Enter("Shop.OrdersController", "Get")
            .Call(Sql + "Connection", ".ctor", 600, "Server=db1;Database=shop")
            .Call(Sql + "Command", ".ctor", 500, "select * from orders")
            .Call(Sql + "Command", "set_Connection", 500, 600L)
            .Call(Sql + "Command", "ExecuteReader", 500)
            .Call(Oracle + "Connection", ".ctor", 610, "Data Source=(DESCRIPTION=(ADDRESS=(HOST=ora1)) (CONNECT_DATA=(SERVICE_NAME=sales)))")
            .Call(Oracle + "Command", ".ctor", 510, "select * from stock").Call(Oracle + "Command", "set_Connection", 510, 610UL)
            .Call(Oracle + "Command", "ExecuteReader", 510)
            .Call("StackExchange.Redis.RedisDatabase", "StringGet", 800, TraceScript.Object(VariableType.VT_STRUCT, "user:1"))
            .Enter("Elasticsearch.Net.Connection.HttpConnection", "GetSync")
            .Call("Elasticsearch.Net.Connection.HttpConnection", "Create", 0, TraceScript.Object(VariableType.VT_ARRAY, "http://es1:9200/shop/_search")).Exit()
            .Enter(Client, "GetAsync").Call(Client, "PrepareRequestMessage", 0, TraceScript.Object(VariableType.VT_OBJECT, "http://stock.local/api/7")).Exit()
            .Enter(Task, "Run").Enter(Task, ".ctor", 900).Enter("System.Threading.ExecutionContext", "Capture").Exit(77L).Exit()
            .Call("System.Threading.ThreadPoolWorkQueue", "Enqueue", 0, 88L).Exit()
            .Exit().Exit();
        // The worker starts at the request's end time. Its RunInternal arguments 77 and 88 match
        // the values returned by ExecutionContext.Capture and passed to Enqueue on the request
        // thread, which is what joins the two threads.
        var worker = new TraceScript(700, 11, request.Time)
            .Enter("System.Threading.ThreadPoolWorkQueue", "Dispatch").Enter(Task, "ExecuteEntry")
            .Enter("System.Threading.ExecutionContext", "RunInternal", 0, 77L, 88L).Call("Shop.Stock", "Recalculate").Exit()
            .Exit().Exit();
        // Bundles enter at the thread detection stage directly, skipping the command stage that
        // Send feeds.
        pipeline.ThreadDetectionInput.Enqueue(request.Bundle(ProcessType.DotNetCore));
        pipeline.ThreadDetectionInput.Enqueue(worker.Bundle(ProcessType.DotNetCore));

        var bundle = Assert.Single(pipeline.Delivered(1));
        var http = Assert.IsType<HttpTraceDetails>(bundle.PrimaryTrace);
        // The status code 404 comes from the value that get_StatusCode returned.
        Assert.Equal(("GET", "/orders/7", 404, 10), (http.Verb, http.Url, http.StatusCode, http.ThreadId));
        Assert.Equal(ThreadingStyle.Task, Assert.Single(bundle.ThreadTraces, t => t.ThreadId == 11).ThreadingStyle);
        Assert.Equal(11, Assert.Single(http.Calls.OfType<ProfiledThreadCall>()).ThreadId);
        Assert.Equal(new[] { "sqlserver select * from orders db1 shop", "oracle select * from stock ora1 sales", "redis GET user:1 Unknown 0", "elasticsearch GET /shop/_search es1 _search" },
            http.Queries.Select(q => $"{q.Provider} {q.CommandText} {q.Host} {q.Database}"));
        Assert.Equal("http://stock.local/api/7", Assert.Single(http.ExternalCalls).Url);
        Assert.Empty(pipeline.Logger.Exceptions);
    }

    [Fact]
    public void ATraceOverItsCallCountOrDurationBecomesAGhostAndIsWrittenAsInvalid()
    {
        var dates = new ShiftedDates();
        // A limit of two calls per trace, and a cleanup frequency of 0 seconds.
        using var pipeline = new Pipeline(dates, null, ("MaximumTraceCallCount", "2"), ("LongRunningTraceCleanupFrequencySeconds", "0"));
        pipeline.Processes.Add(300, ProcessType.DotNetCore);
        // Thread 1 makes three calls against a limit of two and so hits the call count. Thread 2
        // stays within it until the clock is shifted. Six commands are sent, which is the count
        // awaited below.
        pipeline.Send(MethodInfo(300, 1, "Shop.Import", "Run"), MethodInfo(300, 2, "Shop.Import", "Step"),
            Begin(300, 1, 1, 0), Begin(300, 1, 2, Second), Begin(300, 1, 2, 2 * Second), Begin(300, 2, 1, 2 * Second));
        var invalidFiles = () => Directory.GetFiles(Path.Combine(pipeline.Folder, "traces"), "*.invalid");
        // A command is counted before its trace is delivered and cleaned up, so the first ghost's
        // file is awaited too, and the clock moves only once that command is surely done.
        WaitFor(() => pipeline.TraceManager.CommandsApplied == 6 && invalidFiles().Length == 1);
        Thread.Sleep(200);
        // Moving the shifted clock forward 11 minutes makes thread 2's still-open trace end by
        // maximum duration when the next command arrives.
        dates.Shift = TimeSpan.FromMinutes(11);
        pipeline.Send(Begin(300, 2, 2, 3 * Second));
        WaitFor(() => pipeline.TraceManager.CommandsApplied == 7 && invalidFiles().Length == 2);

        // After termination, each builder is expected to hold only a ghost trace.
        var builders = pipeline.TraceManager.ActiveTraces.Values.OrderBy(b => b.UniqueKey).ToList();
        Assert.All(builders, b => Assert.IsType<GhostTraceDetails>(Assert.Single(b.CurrentTraces)));
        var invalid = Directory.GetFiles(Path.Combine(pipeline.Folder, "traces"), "*.invalid").Select(f => DetailsBundle.Parse(File.ReadAllBytes(f)).PrimaryTrace);
        // Ordered by thread id: thread 1 ended by call count, thread 2 by duration.
        Assert.Equal(new[] { TerminationReason.MaximumCallCountReached, TerminationReason.MaximumDurationReached },
            invalid.OrderBy(t => t.ThreadId).Select(t => t.TerminationReason));
        // Terminated traces are still delivered unless DiscardTerminatedTraces is set.
        Assert.Equal(2, pipeline.Delivered(2).Count);
    }

    [Fact]
    public void SimpleThumbprintAndProfilerSampledSamplingKeepWhatTheirSettingsSay()
    {
        using var pipeline = new Pipeline();
        // Simple sampling keeps 1 request per bucket of 3, so 2 of its 6 requests are expected to
        // be kept.
        var simple = pipeline.Processes.Add(401, ProcessType.DotNetCore);
        (simple.SamplingMethod, simple.SamplingConfig) = (DataSamplingMethod.Simple, "{ SampleAmount: 1, SampleBucketSize: 3 }");
        // Thumbprint sampling keeps 2 per interval of 60, and all six requests fall in one
        // interval, so 2 are kept.
        var thumbprint = pipeline.Processes.Add(402, ProcessType.DotNetCore);
        (thumbprint.SamplingMethod, thumbprint.SamplingConfig) = (DataSamplingMethod.Thumbprint, "{ SampleAmount: 2, SampleIntervalAmount: 60 }");
        var profilerSampled = pipeline.Processes.Add(403, ProcessType.DotNetCore);
        (profilerSampled.SamplingMethod, profilerSampled.SamplingConfig) = (thumbprint.SamplingMethod, thumbprint.SamplingConfig);
        // Process 403 has the same thumbprint settings, but after this command all 6 of its
        // requests are kept. In total 4 + 4 = 8 requests are dropped.
        pipeline.Send(Command(CommandType.CT_PROFILER_SAMPLING, 403));
        foreach (var pid in new[] { 401, 402, 403 })
        {
            pipeline.Send(MethodInfo(pid, 1, "Shop.Search", "Find"));
            // Each request runs on its own thread id, one Find call from 0 to Second.
            for (var request = 0; request < 6; request++)
                pipeline.Send(Begin(pid, request + 1, 1, 0), End(pid, request + 1, 1, Second));
        }

        var kept = pipeline.Delivered(10).GroupBy(b => b.ProcessId).ToDictionary(g => g.Key, g => g.Count());
        Assert.Equal(new Dictionary<int, int> { [401] = 2, [402] = 2, [403] = 6 }, kept);
        Assert.Equal(8, pipeline.Sampling.DroppedFromSampling);
    }

    [Fact]
    public void DebugDumpWritesTheActiveTracesAndAnInboundBundleFileIsReplayedAndDeleted()
    {
        var inbound = Directory.CreateTempSubdirectory("inbound").FullName;
        // The replayed trace is written with "old-key", which is expected to be replaced on
        // replay.
        var replayed = new TraceDetails(600, 9, 1, "old-key");
        replayed.Add(new ProfiledMethodInfo { FunctionId = 1, ClassName = "Shop.Nightly", MethodName = "Run" });
        replayed.Add(new ProfiledMethodInfo { FunctionId = 2, ClassName = "Shop.Nightly", MethodName = "Step" });
        // Calls are pushed in order and popped in reverse: Step ends at 2 * Second and Run at 3 *
        // Second.
        foreach (var (functionId, timestamp) in new[] { (1, 0L), (2, Second) })
        {
            var call = new ProfiledMethodCall { FunctionId = functionId, Timestamp = timestamp };
            replayed.Add(call);
            replayed.Push(call);
        }
        replayed.Pop(2, false, 2 * Second, null);
        replayed.Pop(1, false, 3 * Second, null);
        File.WriteAllBytes(Path.Combine(inbound, "nightly.bundle"), new DetailsBundle(replayed).ToBytes());

        var processes = new TestProcesses();
        // The process registered under -1 supplies the api key expected on the replayed bundle.
        processes.Add(-1, ProcessType.Standalone).ApiKey = "current-key";
        using var pipeline = new Pipeline(null, processes, ("LocalInboundTraceFolder", inbound));
        pipeline.Processes.Add(500, ProcessType.DotNetCore);
        // A Begin with no End leaves this trace active, so the debug dump has a fragment to write.
        pipeline.Send(MethodInfo(500, 1, "Shop.Orders", "Get"), Begin(500, 4, 1, 0));
        WaitFor(() => pipeline.TraceManager.CommandsApplied == 2);

        var bundle = Assert.Single(pipeline.Delivered(1));
        Assert.Equal(("current-key", "Shop.Nightly.Run"), (bundle.ApiKey, bundle.PrimaryTrace.DisplayName));
        // The inbound file is expected to be deleted once it has been replayed.
        Assert.Empty(Directory.GetFiles(inbound));

        var dump = pipeline.TraceManager.DebugDump(Path.Combine(pipeline.Folder, "dump"));
        var fragment = Assert.Single(Directory.GetFiles(dump, "*.fragment", SearchOption.AllDirectories));
        Assert.Equal("Shop.Orders.Get", TraceDetailsReader.Read(File.ReadAllBytes(fragment), 7).DisplayName);
    }

    /// <summary>
    /// Polls every 20 ms for up to 30 seconds, then checks the condition once more so that a
    /// timeout fails the test.
    /// </summary>
    static void WaitFor(Func<bool> condition)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); !condition() && DateTime.UtcNow < deadline;) Thread.Sleep(20);
        Assert.True(condition());
    }
}
