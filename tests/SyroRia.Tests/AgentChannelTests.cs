using System.Net;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Compressed;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SyroRia.Tests;

public class AgentChannelTests
{
    [Fact]
    public void ProfilerCommandsOfEachChannelBecomeAPackageInTheTraceFolderAndABundleAtTheApi()
    {
        using var run = new AgentRun().Start().WaitForPipeline();

        run.SendUdp(IPAddress.Loopback, AgentRun.Trace(5_000_001));
        run.SendUdp(IPAddress.Parse("239.100.15.215"), AgentRun.Trace(5_000_002));
        run.SendTcp(AgentRun.Trace(5_000_003));
        run.SendPipe(5_000_004, AgentRun.Trace(5_000_004));
        run.SendFile(5_000_005, AgentRun.Trace(5_000_005));

        int[] processes = [5_000_001, 5_000_002, 5_000_003, 5_000_004, 5_000_005];
        AgentRun.WaitFor(() => run.Api.ReceivedBundles.Count == 5, "five bundles");
        Assert.Equal(processes, run.Api.ReceivedBundles.Select(b => b.Bundle.ProcessId).Order());
        Assert.All(run.Api.ReceivedBundles, b => Assert.Equal((AgentRun.Key, "Shop.Orders.Get"), (b.ApiKey, b.Bundle.PrimaryTrace.DisplayName)));
        var packages = processes.Select(p => Path.Combine(run.Settings["TraceFolder"], $"{p}-1-1.package"));
        Assert.All(packages, p => Assert.Equal(2, CompressedTracePackage.Decompress(File.ReadAllBytes(p)).Single().PrimaryTrace.Calls.Count));
        // The tags of the AWS and Azure instance metadata services, which the stand-in answers.
        var tags = run.Api.ReceivedBundles[0].Bundle.PrimaryTrace.Tags;
        Assert.True(tags.Contains("InstanceId:i-0abc") && tags.Contains("Location:zone-1a") && tags.Contains("InstanceId:vm-1") && tags.Contains("Hostname:azure-vm"));
    }

    [Fact]
    public void TracesTheApiRefusesAreCountedAsDeliveriesFailedForAnInvalidKey()
    {
        using var sleep = System.Diagnostics.Process.Start("sleep", "60");
        using var run = new AgentRun();
        run.Store.SetConfiguration(ProcessType.Standalone, new Mindscape.SyroRia.Common.ProfilerConfiguration.Implementation.ProfilerConfigurationModel("sleep") { ApiKey = AgentRun.UnknownKey });
        run.Store.SaveChanges();
        run.Start().WaitForPipeline().SendTcp(AgentRun.Trace(sleep.Id));

        AgentRun.WaitFor(() => File.Exists(Path.Combine(run.Settings["TraceFolder"], $"{sleep.Id}-1-1.package")), "package");
        AgentRun.WaitFor(() => JObject.Parse(run.Connector.DumpStatistics())["TraceStatistics"]["DeliveryFailedInvalidApiKey"].Value<int>() == 1, "failure count");
        Assert.Empty(run.Api.ReceivedBundles);
        sleep.Kill();
    }
}
