/*
 * Runs an in-process agent and checks two diagnostics. One is the live blacklist that many very
 * quick native leaf calls of a configured process produce. The other is the HTTP debug service,
 * which lists processes and active traces and dumps a trace by key. Commands are built with the
 * `Wire` helpers and sent over TCP, and results are polled through `AgentRun.WaitFor` because the
 * agent handles them in the background.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Mindscape.SyroRia.Model.WireProtocol;
using Newtonsoft.Json.Linq;
using Xunit;
using static SyroRia.Tests.Wire;

namespace SyroRia.Tests;

public class AgentDiagnosticsTests
{
    [Fact]
    public void QuickNativeLeafCallsOfAConfiguredProcessAreBlacklistedLive()
    {
        // A running process named as the run's configuration for standalone processes.
        using var sleep = Process.Start("sleep", "60");
        using var run = new AgentRun().Start().WaitForPipeline();
        // The commands use the running `sleep` process's id as their process id.
        run.SendTcp(QuickLeafCalls(sleep.Id));

        var blacklist = Path.Combine(run.Settings["BlacklistDirectoryPath"], ApiKeySanitizer.Sanitize(AgentRun.Key) + ".txt");
        // The file holds the blacklist entry fetched from the API and, after a newline, the live
        // entry for the native method. `ReadOrEmpty` covers the moment the file is being
        // rewritten.
        AgentRun.WaitFor(() => AgentRun.ReadOrEmpty(blacklist) == "Shop.Health.Ping\nL-Shop.Cache::Hit", "live blacklist entry");
        sleep.Kill();
    }

    [Fact]
    public void TheDebugServiceListsProcessesAndActiveTracesAndDumpsATrace()
    {
        using var run = new AgentRun().Start().WaitForPipeline();
        using var http = new HttpClient { BaseAddress = new Uri(run.Settings["DebugEndpoint"]) };
        // A `Begin` without its `End` leaves the trace unfinished, so it stays active and listed.
        run.SendTcp(MethodInfo(5_000_020, 1, "Shop.Orders", "Get"), Begin(5_000_020, 4, 1, 1_000_000));

        AgentRun.WaitFor(() => Get(http, "traces/list") != "[]", "active trace");
        var trace = JArray.Parse(Get(http, "traces/list")).Single();
        Assert.Equal("Shop.Orders::Get", trace["Threads"].Single()["Entrypoint"].Value<string>());
        var process = JArray.Parse(Get(http, "processes")).Single();
        Assert.Equal((5_000_020, "Shop.Orders::Get"), (process["ProcessId"].Value<int>(), process["KnownMethods"].Single()["FullName"].Value<string>()));
        // The dump starts with the trace's process, thread and sequence number, here 5000020:4:1.
        var dump = Get(http, "trace/dump?id=" + trace["Key"]);
        Assert.StartsWith("Trace (1 of 1): 5000020:4:1", dump);
        // An unknown path gives a failing status, which `GetStringAsync` turns into an
        // `HttpRequestException`.
        Assert.Throws<HttpRequestException>(() => Get(http, "nothing"));
    }

    /// <summary>
    /// A request whose sixty calls of half a microsecond to Shop.Cache.Hit, a native method, are
    /// each the only call of their parent: the live blacklist takes Shop.Cache::Hit.
    /// </summary>
    internal static byte[][] QuickLeafCalls(int pid)
    {
        // Five setup commands: the 10 MHz frequency, three method infos (`Shop.Cache.Hit` marked
        // native) and the outer request's `Begin`.
        var commands = new List<byte[]>
        {
            Command(CommandType.CT_PROCESS_FREQUENCY, pid, body: w => w.Write(10_000_000UL)),
            MethodInfo(pid, 1, "Shop.Orders", "Get"), MethodInfo(pid, 2, "Shop.Cart", "Add"),
            Command(CommandType.CT_METHODINFO_2, pid, body: w => { w.Write(3); Ascii(w, "Shop.Cache"); Ascii(w, "Hit"); w.Write((byte)MethodCallSource.Native); }),
            Begin(pid, 1, 1, 1_000_000),
        };
        // Each pass adds four commands, so the loop stops at 5 + 4 * 60 = 245 commands after 60
        // passes. `Shop.Cache.Hit` runs 5 ticks (0.5 µs) as the only call inside `Shop.Cart.Add`,
        // and passes start 100 ticks apart.
        for (var t = 1_000_100L; commands.Count < 5 + 4 * 60; t += 100)
        {
            commands.AddRange([Begin(pid, 1, 2, t), Begin(pid, 1, 3, t + 1), End(pid, 1, 3, t + 6), End(pid, 1, 2, t + 50)]);
        }
        commands.Add(End(pid, 1, 1, 1_500_000));
        return commands.ToArray();
    }

    /// <summary>
    /// Blocks on the request, since the tests are synchronous.
    /// </summary>
    static string Get(HttpClient http, string path) => http.GetStringAsync(path).GetAwaiter().GetResult();

    static void Ascii(BinaryWriter writer, string text)
    {
        writer.Write((short)text.Length);
        writer.Write(Encoding.ASCII.GetBytes(text));
    }
}
