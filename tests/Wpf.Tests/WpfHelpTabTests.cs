/*
 * Tests the two tail commands. One listens on the agent's trace multicast group while the agent
 * runs and prints the commands sent there; the other follows the log folder and prints new whole
 * lines. Both tests run the command's Execute on a pool thread and wait for its ready message.
 * They then produce input, wait for the expected line, call Complete and await the task. The
 * static helpers build configurations, poll conditions, find free ports and hand-build header-only
 * commands and batches.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Configuration;
using Mindscape.SyroRia.Common.Diagnostics.Commands;
using Mindscape.SyroRia.Common.Diagnostics.Log;
using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Model.WireProtocol;
using Xunit;

namespace Wpf.Tests;

/// <summary>The help tab's profiler test: the commands it runs to follow the profiler.</summary>
public class WpfHelpTabTests
{
    [Fact]
    public async Task AgentTailCommandPrintsTheCommandsSentToItSingleAndBatchedBesideTheRunningAgent()
    {
        using var run = new LocalAgent(LocalAgent.AcceptedKey);
        run.Start();
        await Until(() => run.AgentLog.Contains("Initialization completed"));
        var configuration = run.Configuration;
        var output = new StringLogger();
        var tail = new AgentTailCommand(NetworkTransmissionMode.Invalid, false, false, output, configuration);
        var running = Task.Run(tail.Execute);
        // Sending before the command reports Listening could lose the datagrams.
        await Until(() => output.ToString().Contains("Listening"));

        // Sent as the profiler sends them, to the agent's multicast group, kept on this machine.
        using var profiler = new UdpClient { MulticastLoopback = true };
        // A time-to-live of 0 keeps the multicast on this host, and loopback lets the local
        // listener receive it.
        profiler.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 0);
        var group = new IPEndPoint(configuration.TraceUdpMulticastAddress, configuration.TraceUdpListeningPort);
        await profiler.SendAsync(Command(CommandType.CT_PROCESS_START, 4321), group);
        // Two commands travel in one batch, so the process end only shows up if the batch is
        // unpacked.
        await profiler.SendAsync(Batch(4321, Command(CommandType.CT_THREAD_START, 4321), Command(CommandType.CT_PROCESS_END, 4321)), group);
        await Until(() => output.ToString().Contains("[4321:0] Process ended"));
        tail.Complete();
        await running;

        Assert.Contains("[4321:0] Process started", output.ToString());
        Assert.DoesNotContain("cut short", output.ToString());
    }

    [Fact]
    public async Task ProfilerTailCommandPrintsOnlyWholeLinesWrittenAfterItStarts()
    {
        using var folder = new TestFolder();
        // This line exists before the command starts, so it must never be printed.
        File.WriteAllText(folder.Sub("SyroRia.log"), "written before\n");
        var output = new StringLogger();
        var tail = new ProfilerTailCommand(output, Configuration(("LogDirectoryPath", folder.Path)));
        var running = Task.Run(tail.Execute);
        await Until(() => output.ToString().Contains("Following"));

        File.AppendAllText(folder.Sub("SyroRia.log"), "[Init] Attached to process rgc\n");
        // The trailing "half a li" has no newline, so a whole-line reader must hold it back.
        File.WriteAllText(folder.Sub("Profiler.log"), "a new file\nhalf a li");
        await Until(() => output.ToString().Contains("a new file"));
        tail.Complete();
        await running;

        Assert.Contains("[Init] Attached to process rgc", output.ToString());
        Assert.DoesNotContain("written before", output.ToString());
        Assert.DoesNotContain("half a li", output.ToString());
    }

    internal static IAgentConfiguration Configuration(params (string Key, string Value)[] settings)
    {
        var appSettings = new NameValueCollection();
        foreach (var (key, value) in settings)
        {
            // The indexer replaces, so a repeated key keeps its last value.
            appSettings[key] = value;
        }

        return ConfigurationFactory.GetAgentConfiguration(appSettings);
    }

    internal static async Task Until(Func<bool> condition)
    {
        // Only the 50 ms delays are counted, so it fails after 600 polls, plus whatever time the
        // condition itself takes.
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 30000, "Timed out.");
            await Task.Delay(50);
        }
    }

    internal static int FreeUdpPort()
    {
        using var probe = new UdpClient(0);
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    internal static int FreeTcpPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        // Stopped before returning so the agent can bind the port.
        probe.Stop();
        return port;
    }

    /// <summary>A header-only command: length, type, process id, thread 0, timestamp 0.</summary>
    private static byte[] Command(CommandType type, int processId)
    {
        // Header only: bytes 3–6 hold the process id, and bytes 7–18, the thread id and timestamp,
        // stay zero.
        var bytes = new byte[19];
        BitConverter.GetBytes((short)bytes.Length).CopyTo(bytes, 0);
        bytes[2] = (byte)type;
        BitConverter.GetBytes(processId).CopyTo(bytes, 3);
        return bytes;
    }

    /// <summary>A batch header (length, type, command count, counter, process id) and its commands.</summary>
    private static byte[] Batch(int processId, params byte[][] commands)
    {
        // Offsets are length 0–1, type 2, count 3–4, counter 5–8 (left zero) and process id 9–12.
        // Two 19-byte commands make 13+38 = 51 bytes.
        var header = new byte[13];
        var bytes = header.Concat(commands.SelectMany(c => c)).ToArray();
        BitConverter.GetBytes((short)bytes.Length).CopyTo(bytes, 0);
        bytes[2] = (byte)CommandType.CT_BATCH;
        BitConverter.GetBytes((short)commands.Length).CopyTo(bytes, 3);
        BitConverter.GetBytes(processId).CopyTo(bytes, 9);
        return bytes;
    }
}
