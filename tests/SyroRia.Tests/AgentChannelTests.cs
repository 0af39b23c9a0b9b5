using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Compressed;
using Mindscape.SyroRia.Common.ProfilerConfiguration.Implementation;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SyroRia.Tests;

public class AgentChannelTests
{
    [Fact]
    public void ProfilerCommandsOfEachChannelBecomeAPackageInTheTraceFolderAndABundleAtTheApi()
    {
        using var run = new AgentRun().Start().WaitForPipeline();

        run.SendTcp(AgentRun.Trace(5_000_003));
        run.SendPipe(5_000_004, AgentRun.Trace(5_000_004));
        using (run.SendFile(5_000_005, AgentRun.Trace(5_000_005)))
        {
            // A command stream file that cannot be opened yet is tried again.
            AgentRun.WaitFor(() => run.Log.Contains("Unable to open memory map"), "a refused open of the command stream file");
        }
        // A packet that two reads of the TCP channel split is joined again.
        var split = AgentRun.Trace(5_000_007).SelectMany(command => command).ToArray();
        using (var client = new TcpClient("127.0.0.1", int.Parse(run.Settings["TraceTcpListeningPort"])))
        {
            client.GetStream().Write(split, 0, 40);
            Thread.Sleep(200);
            client.GetStream().Write(split, 40, split.Length - 40);
        }
        // UDP is not answered, so it is sent again, under a new process each time (5_000_1xx to the
        // port, 5_000_2xx to the group), until one of each arrives.
        int unicast = 5_000_100, multicast = 5_000_200;
        AgentRun.WaitFor(() =>
        {
            run.SendUdp(IPAddress.Loopback, AgentRun.Trace(++unicast));
            run.SendUdp(run.Configuration.TraceUdpMulticastAddress, AgentRun.Trace(++multicast));
            var received = run.Api.ReceivedBundles.Select(b => b.Bundle.ProcessId).ToList();
            return new[] { 5_000_003, 5_000_004, 5_000_005, 5_000_007 }.All(received.Contains) && received.Any(p => p / 100 == 50_001) && received.Any(p => p / 100 == 50_002);
        }, "a bundle of each channel", pause: 1000);

        var bundles = run.Api.ReceivedBundles;
        Assert.All(bundles, b => Assert.Equal((AgentRun.Key, "Shop.Orders.Get"), (b.ApiKey, b.Bundle.PrimaryTrace.DisplayName)));
        var packages = bundles.Select(b => Path.Combine(run.Settings["TraceFolder"], $"{b.Bundle.ProcessId}-1-1.package"));
        Assert.All(packages, p => Assert.Equal(2, CompressedTracePackage.Decompress(File.ReadAllBytes(p)).Single().PrimaryTrace.Calls.Count));
        // Once loaded in the background, the AWS and Azure instance metadata the stand-in serves
        // tag the traces of processes seen from then on.
        var processId = 5_000_006;
        AgentRun.WaitFor(() =>
        {
            run.SendTcp(AgentRun.Trace(processId++));
            return run.Api.ReceivedBundles.Select(b => b.Bundle.PrimaryTrace.Tags).Any(t => t.Contains("InstanceId:i-0abc") && t.Contains("Location:zone-1a") && t.Contains("InstanceId:vm-1") && t.Contains("Hostname:azure-vm"));
        }, "instance metadata tags", pause: 1000);
    }

    [Fact]
    public void TracesTheApiRefusesOrCannotTakeAreCountedAsFailedDeliveries()
    {
        using var sleep = Process.Start("sleep", "60");
        using var run = new AgentRun();
        run.Store.SetConfiguration(ProcessType.Standalone, new ProfilerConfigurationModel("sleep") { ApiKey = AgentRun.UnknownKey });
        run.Store.SaveChanges();
        run.Start().WaitForPipeline().SendTcp(AgentRun.Trace(sleep.Id));

        AgentRun.WaitFor(() => File.Exists(Path.Combine(run.Settings["TraceFolder"], $"{sleep.Id}-1-1.package")), "package");
        AgentRun.WaitFor(() => JObject.Parse(run.Connector.DumpStatistics())["TraceStatistics"]["DeliveryFailedInvalidApiKey"].Value<int>() == 1, "failure count");
        Assert.Empty(run.Api.ReceivedBundles);

        run.Api.Stop();
        run.SendTcp(AgentRun.Trace(5_000_001));
        AgentRun.WaitFor(() => JObject.Parse(run.Connector.DumpStatistics())["TraceStatistics"]["DeliveryFailedTotal"].Value<int>() == 2, "unreachable API");
        sleep.Kill();
    }
}
