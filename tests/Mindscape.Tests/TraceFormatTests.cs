/*
 * Round-trips one sample HTTP trace through each binary form. These are the trace writer and
 * reader in schema versions 1 to 7, the `DetailsBundle` byte form, the conversion to a message and
 * back, and a compressed package of several bundles. `Sample` builds the shared trace;
 * `SampleBundle` wraps one as the primary trace with two more on other threads that start later.
 * Fields a schema version lacks come back as their defaults, which the version test spells out
 * case by case.
 */
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Compressed;
using Mindscape.Elrolix.APM.Messages.Converters;
using Mindscape.SyroRia.Model.Binary;
using Newtonsoft.Json;
using Xunit;

namespace Mindscape.Tests;

public class TraceFormatTests
{
    // One HTTP trace with a method call and, below it, a query, an external call, an exception
    // and a thread call; the clock runs at 10 MHz, so 5000 ticks are 500 µs.
    internal static HttpTraceDetails Sample(int threadId = 7, long start = 1_000_000)
    {
        // By the assertions below, the arguments become process id 42, the thread id, sequence
        // number 3 and API key "key-1".
        var trace = new HttpTraceDetails(42, threadId, 3, "key-1")
        {
            Timestamp = new DateTime(2024, 5, 6, 7, 8, 9), Frequency = 10_000_000,
            Url = "/orders/7", Verb = "GET", WildcardedUrl = "/orders/{id}", StatusCode = 500,
            TerminationReason = TerminationReason.MaximumDurationReached, ThreadingStyle = ThreadingStyle.Task,
            OwnerThreadId = 5, Duration = 6000, Tags = new TagCollection(),
        };
        trace.Tags.Add("checkout");
        trace.Add(new ProfiledMethodInfo { FunctionId = 10, ClassName = "Shop.Orders", MethodName = "Get" });
        // The call without a parent is the entry point; every other call names it as `ParentId` 1.
        // Its 5000 ticks are 500 µs, and the trace's 6000 ticks are 600 µs.
        trace.Add(new ProfiledMethodCall { Id = 1, FunctionId = 10, Timestamp = start, Duration = 5000, InstanceId = 9, ErrorCount = 1, Source = MethodCallSource.KnownLibrary, InstanceCount = 2, MaxDuration = 4000, IsTail = true });
        trace.Add(new ProfiledQueryInfo { QueryId = 20, Provider = "SqlClient", Host = "db", Database = "shop", CommandText = "select 1", WildcardedCommandText = "select ?" });
        trace.Add(new ProfiledQueryCall { Id = 2, ParentId = 1, Timestamp = start + 100, Duration = 300, QueryId = 20 });
        trace.Add(new ProfiledExternalCallInfo { CallId = 21, Url = "http://127.0.0.1/stock" });
        trace.Add(new ProfiledExternalCall { Id = 3, ParentId = 1, Timestamp = start + 500, Duration = 700, CallId = 21 });
        trace.Add(new ProfiledExceptionDetails { ExceptionId = 22, ClassName = "System.InvalidOperationException" });
        // Instance id 77 survives only from schema 4 on.
        trace.Add(new ProfiledExceptionCall { Id = 4, ParentId = 1, Timestamp = start + 1500, ExceptionId = 22, InstanceId = 77, CorrelationId = "c-1" });
        trace.Add(new ProfiledThreadCall { Id = 5, ParentId = 1, Timestamp = start + 2000, Duration = 10, ThreadId = 8, SequenceNo = 4 });
        // The tag goes on call 1, the entry point, and is kept only from schema 7.
        trace.TagCall(1, "slow");
        return trace;
    }

    [Theory]
    [InlineData(1)] [InlineData(2)] [InlineData(3)] [InlineData(4)] [InlineData(5)] [InlineData(6)] [InlineData(7)]
    public void WrittenTraceReadsBackInEverySchemaVersion(short schema)
    {
        // The same schema number is given to both writer and reader, and the result must again be
        // an `HttpTraceDetails`.
        var trace = (HttpTraceDetails)TraceDetailsReader.Read(TraceDetailsWriter.Write(Sample(), schema), schema);

        Assert.Equal(("key-1", 42, 7, 3, new DateTime(2024, 5, 6, 7, 8, 9), 10_000_000L), (trace.ApiKey, trace.ProcessId, trace.ThreadId, trace.SequenceNo, trace.Timestamp, trace.Frequency));
        Assert.Equal(("/orders/7", "GET", "/orders/{id}", 500), (trace.Url, trace.Verb, trace.WildcardedUrl, trace.StatusCode));
        var method = Assert.Single(trace.Methods);
        Assert.Equal((10, "Shop.Orders", "Get"), (method.FunctionId, method.ClassName, method.MethodName));
        Assert.Equal((1, 10, 1_000_000L, 5000L, 9UL, 1, MethodCallSource.KnownLibrary), (trace.EntryPoint.Id, trace.EntryPoint.FunctionId, trace.EntryPoint.Timestamp, trace.EntryPoint.Duration, trace.EntryPoint.InstanceId, trace.EntryPoint.ErrorCount, trace.EntryPoint.Source));

        var query = Assert.Single(trace.Queries);
        Assert.Equal((20, "SqlClient", "db", "shop", "select 1", "select ?"), (query.QueryId, query.Provider, query.Host, query.Database, query.CommandText, query.WildcardedCommandText));
        var queryCall = Assert.Single(trace.Calls.OfType<ProfiledQueryCall>());
        Assert.Equal((2, 1, 1_000_100L, 300L, 20), (queryCall.Id, queryCall.ParentId, queryCall.Timestamp, queryCall.Duration, queryCall.QueryId));
        Assert.Equal((21, "http://127.0.0.1/stock"), (trace.ExternalCalls.Single().CallId, trace.ExternalCalls.Single().Url));
        var externalCall = Assert.Single(trace.Calls.OfType<ProfiledExternalCall>());
        Assert.Equal((3, 1, 700L, 21), (externalCall.Id, externalCall.ParentId, externalCall.Duration, externalCall.CallId));
        Assert.Equal((22, "System.InvalidOperationException"), (trace.Exceptions.Single().ExceptionId, trace.Exceptions.Single().ClassName));
        var exceptionCall = Assert.Single(trace.Calls.OfType<ProfiledExceptionCall>());
        Assert.Equal((4, 22, "c-1"), (exceptionCall.Id, exceptionCall.ExceptionId, exceptionCall.CorrelationId));
        var threadCall = Assert.Single(trace.Calls.OfType<ProfiledThreadCall>());
        Assert.Equal((5, 8, 4), (threadCall.Id, threadCall.ThreadId, threadCall.SequenceNo));

        // What each later version adds.
        Assert.Equal(schema >= 2 ? (2, 4000L) : (0, 0L), (trace.EntryPoint.InstanceCount, trace.EntryPoint.MaxDuration));
        Assert.Equal(schema >= 3 ? TerminationReason.MaximumDurationReached : TerminationReason.NotTerminated, trace.TerminationReason);
        Assert.Equal(schema >= 4 ? (true, 77UL) : (false, 0UL), (trace.EntryPoint.IsTail, exceptionCall.InstanceId));
        Assert.Equal(schema >= 5 ? (ThreadingStyle.Task, 5) : (ThreadingStyle.NotSpecified, 0), (trace.ThreadingStyle, trace.OwnerThreadId));
        // Before schema 6 the trace's duration reads as 5000, the entry point's duration, not the
        // 6000 that was written.
        Assert.Equal(schema >= 6 ? 6000L : 5000L, trace.Duration);
        // Before schema 7 there is no tag collection at all, so the null-conditional gives null
        // rather than an empty array.
        Assert.Equal(schema >= 7 ? new[] { "checkout" } : null, trace.Tags?.TagSet.ToArray());
        Assert.Equal(schema >= 7 ? new[] { "slow" } : null, trace.EntryPoint.Tags?.TagSet.ToArray());
    }

    [Fact]
    public void APayloadWithAWrongCrcOrLengthIsRefused()
    {
        var payload = TraceDetailsWriter.Write(Sample(), 7);
        var damaged = (byte[])payload.Clone();
        // Flipping the last byte must fail the CRC check. One extra byte must fail the length
        // check, and a 20-byte prefix gives null rather than an exception.
        damaged[^1] ^= 0xFF;
        Assert.Contains("CRC", Assert.Throws<ArgumentException>(() => TraceDetailsReader.Read(damaged, 7)).Message);
        Assert.Contains("length", Assert.Throws<ArgumentException>(() => TraceDetailsReader.Read(payload.Append((byte)0).ToArray(), 7)).Message);
        Assert.Null(TraceDetailsReader.Read(payload.Take(20).ToArray(), 7));
    }

    /// <summary>
    /// The thread traces on threads 8 and 9 start 2000 and 3000 ticks after the primary's
    /// 1_000_000.
    /// </summary>
    internal static DetailsBundle SampleBundle() =>
        new DetailsBundle(Sample(), new List<ITraceDetails> { Sample(8, 1_002_000), Sample(9, 1_003_000) });

    [Fact]
    public void BundleBytesParseBackWithTheirThreadTraces()
    {
        var bytes = SampleBundle().ToBytes();
        var bundle = DetailsBundle.Parse(bytes);

        // The key joins process, thread and sequence number as "42:7:3", and the bundle records
        // schema 7.
        Assert.Equal(("key-1", "42:7:3", 42, (short)7), (bundle.ApiKey, bundle.Key, bundle.ProcessId, bundle.Schema));
        Assert.Equal(TraceThreadType.Root, bundle.PrimaryTrace.ThreadType);
        Assert.Equal(new[] { 8, 9 }, bundle.ThreadTraces.Select(t => t.ThreadId));
        Assert.Equal(new[] { 1_002_000L, 1_003_000L }, bundle.ThreadTraces.Select(t => t.EntryPoint.Timestamp));
        // Writing the parsed bundle again must reproduce the input byte for byte.
        Assert.Equal(bytes, bundle.ToBytes());
        // A body cut short is refused rather than read past its end.
        Assert.Null(DetailsBundle.Parse(bytes.Take(bytes.Length - 10).ToArray()));
    }

    [Fact]
    public void ConvertedBundleCarriesCallsQueriesExternalCallsAndExceptions()
    {
        // Conversion turns ticks into microseconds at the trace's 10 MHz: 6000 ticks give 600 µs
        // and the entry's 5000 ticks give 500 µs.
        var message = BundleConverter.Convert(SampleBundle());

        var primary = message.PrimaryTrace;
        Assert.Equal(("key-1", 600L, "/orders/{id}"), (message.ApiKey, primary.TimeInMicroseconds, primary.Transaction.WildcardedUrl));
        Assert.Equal(("Shop.Orders", "Get", 500L, TraceCallType.KnownLibrary), (primary.Call.ClassName, primary.Call.MethodName, primary.Call.TimeInMicroseconds, primary.Call.Type));
        Assert.Equal(new[] { TraceCallType.Query, TraceCallType.ExternalApi, TraceCallType.Exception, TraceCallType.Thread }, primary.Call.Children.Select(c => c.Type));
        var queryCall = (TraceQueryCallMessage)primary.Call.Children[0];
        // The query starts 100 ticks after the entry, an offset of 10 µs, and its 300 ticks are 30
        // µs.
        Assert.Equal(("select 1", "shop", 10L, 30L), (queryCall.CommandText, queryCall.Database, queryCall.Offset, queryCall.TimeInMicroseconds));
        Assert.Equal(21, ((TraceExternalApiCallMessage)primary.Call.Children[1]).CallId);
        Assert.Equal("c-1", ((TraceExceptionCallMessage)primary.Call.Children[2]).CorrelationId);
        // Besides the call tree, the primary message carries lists of queries, external calls and
        // exceptions, with their full text.
        Assert.Equal(("select ?", "http://127.0.0.1/stock", "System.InvalidOperationException"), (primary.Queries.Single().WildcardedCommandText, primary.ExternalCalls.Single().Uri, primary.Exceptions.Single().ClassName));
        // Thread traces are placed on the primary's time line.
        Assert.Equal(new[] { 200L, 300L }, message.ThreadTraces.Select(t => t.Call.Offset));
        Assert.Contains("\"CorrelationId\":\"c-1\"", JsonConvert.SerializeObject(message));
        // Converted back, the thread call keeps its id and the durations are in ticks again.
        var back = BundleConverter.Convert(message).PrimaryTrace;
        // The maximum duration of 4000 ticks goes to 400 µs and back to 4000, so the reverse
        // conversion uses the same frequency.
        Assert.Equal((5, 4000L), (back.Calls.OfType<ProfiledThreadCall>().Single().Id, back.EntryPoint.MaxDuration));
    }

    [Fact]
    public void CompressedPackageDecodesBackToTheSameBundles()
    {
        // The second bundle has only a primary trace, on thread 11, so bundles with and without
        // thread traces are both covered.
        var bundles = new List<DetailsBundle> { SampleBundle(), new DetailsBundle(Sample(11)) };
        var package = CompressedTracePackage.Compress(bundles);

        var decoded = CompressedTracePackage.Decompress(package);

        // Because `ToBytes` round-trips exactly, comparing bytes compares whole bundles in order.
        Assert.Equal(bundles.Select(b => b.ToBytes()), decoded.Select(b => b.ToBytes()));
        // Three nearly identical traces make the package smaller than the sum of their bundle
        // bytes.
        Assert.True(package.Length < bundles.Sum(b => b.ToBytes().Length));
    }
}
