/*
 * Drives one diagnostics session from start to finish against a locally started agent. A
 * LogCommand records while a UDP trace is resent until a package file appears. Completing it
 * writes agent.json and the log, and the upload sends a zip and removes the session. A timed
 * session is then deleted, and the commands that run afterwards find nothing to act on. Every step
 * shares one manager and one output logger, so the order of steps matters.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Mindscape.SyroRia.Common.Cli;
using Mindscape.SyroRia.Common.Diagnostics.Commands;
using Mindscape.SyroRia.Common.Diagnostics.Log;
using Mindscape.SyroRia.Model.WireProtocol;
using Xunit;
using static SyroRia.Tests.Wire;
using static Wpf.Tests.WpfHelpTabTests;

namespace Wpf.Tests;

/// <summary>The help tab's diagnostics sessions, through the commands its buttons run, beside the running agent.</summary>
public class WpfDiagnosticsSessionTests
{
    [Fact]
    public async Task ASessionRecordsTheAgentsTracesUntilCompletedIsUploadedToTheStandInAndDeleted()
    {
        using var run = new LocalAgent(LocalAgent.AcceptedKey);
        run.Start();
        // The session is created only after the agent's log reports that initialization has
        // completed.
        await Until(() => run.AgentLog.Contains("Initialization completed"));
        var manager = new LoggingSessionManager(run.Store, run.Configuration, false);
        var output = new StringLogger();

        var session = new LogCommand(manager, TimeSpan.Zero, output);
        // With a zero duration, Execute blocks until Complete is called, so it runs on a worker
        // thread. The "started" text in the output shows the session exists.
        var recording = Task.Run(session.Execute);
        await Until(() => output.ToString().Contains("started"));
        var recorded = Assert.Single(manager.ListSessions());

        // A whole trace in one datagram, sent again until the agent's rebuilt pipeline has written it.
        var trace = Batch(6_000_001, 1, MethodInfo(6_000_001, 1, "Shop.Orders", "Get"), Begin(6_000_001, 1, 1, 1_000_000),
            End(6_000_001, 1, 1, 1_500_000), Command(CommandType.CT_THREAD_END, 6_000_001));
        using var profiler = new UdpClient();
        var traces = Path.Combine(recorded.SessionDirectory.FullName, "traces");
        // Each poll sends the datagram again, which covers sends lost before the pipeline listens.
        // The loop ends once a .package file appears under traces.
        await Until(() =>
        {
            profiler.Send(trace, trace.Length, new IPEndPoint(IPAddress.Loopback, run.Configuration.TraceUdpListeningPort));
            return Directory.GetFiles(traces, "*.package").Length > 0;
        });
        Assert.False(recording.IsCompleted);
        session.Complete();
        await recording;
        Assert.True(File.Exists(Path.Combine(recorded.SessionDirectory.FullName, "agent.json")));
        Assert.True(File.Exists(Path.Combine(recorded.SessionDirectory.FullName, "SyroRia.log")));

        new UploadSessionCommand(manager, recorded.SessionId, output).Execute();
        var uploaded = Assert.Single(run.Api.ReceivedObjects);
        Assert.Equal(("elrolix-diagnostics", true), (uploaded.Bucket, uploaded.Key.StartsWith(run.Store.AgentId + "/")));
        using (var zip = ZipFile.OpenRead(uploaded.File))
            Assert.Contains(zip.Entries, e => e.FullName.StartsWith("traces") && e.Name.EndsWith(".package"));
        Assert.Empty(manager.ListSessions());

        // A duration ends the recording by itself.
        new LogCommand(manager, TimeSpan.FromMilliseconds(10), output).Execute();
        // Deleting the "1" session empties the list, so the second delete and the upload both find
        // no session.
        new DeleteSessionCommand(manager, "1", output).Execute();
        Assert.Empty(manager.ListSessions());
        var missing = new DeleteSessionCommand(manager, "1", output);
        missing.Execute();
        // EndsWith checks only the latest message, because the output logger is shared.
        Assert.EndsWith("Session not found." + Environment.NewLine, output.ToString());
        var notUploaded = new UploadSessionCommand(manager, "1", output);
        notUploaded.Execute();
        Assert.Equal((ExitCode.InvalidParameter, ExitCode.InvalidParameter), (missing.ExitCode, notUploaded.ExitCode));
    }
}
