/*
 * Drives each management command of `AgentConnector` against a running in-process agent and checks
 * its visible effect. The commands covered are status, reloading API settings, log level, trace
 * folder, configuration refresh, internal-state dump, and deregistering and registering. The steps
 * share one agent, so their order matters: the trace folder change restarts the pipeline, and the
 * statistics count only what was sent after it.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Common.ProfilerConfiguration.Implementation;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SyroRia.Tests;

public class AgentManagementTests
{
    [Fact]
    public void EachManagementCommandOfTheAgentConnectorIsCarriedOut()
    {
        using var run = new AgentRun().Start().WaitForPipeline();
        var connector = run.Connector;

        var status = connector.GetAgentInformation();
        // The agent reports itself registered with the API's base URL.
        Assert.Equal((RegistrationStatus.Registered, run.Api.BaseUrl), (status.Status, status.ApiEndpoint));
        Assert.True(connector.ReloadApiSettings().Success);

        connector.SetLogLevel(LogLevel.Warning);
        // The new log level takes effect in the background, so it is polled.
        AgentRun.WaitFor(() => run.Logger.LogLevel == LogLevel.Warning, "log level");

        var traceFolder = run.Folder("other-traces");
        connector.SetTraceFolder(traceFolder);
        // The trace folder change restarts the pipeline, so a second start must be logged before
        // sending, or the trace could reach the old pipeline.
        run.WaitForPipeline(starts: 2).SendTcp(AgentRun.Trace(5_000_010));
        AgentRun.WaitFor(() => File.Exists(Path.Combine(traceFolder, "5000010-1-1.package")), "package in the new trace folder");
        // Only process 5_000_010 has been sent so far, so exactly one trace is processed.
        Assert.Equal(1, JObject.Parse(connector.DumpStatistics())["TraceStatistics"]["TotalProcessed"].Value<int>());

        // A configuration added on disk is known after the refresh: the messages of its key come.
        run.Store.SetConfiguration(ProcessType.DotNetCore, new ProfilerConfigurationModel("Other.dll") { ApiKey = AgentRun.OtherKey });
        run.Store.SaveChanges();
        connector.RefreshConfiguration();
        var message = run.Api.QueueMessage(AgentRun.OtherKey, "Stats");
        AgentRun.WaitFor(() => run.Api.MessageResponses.Any(m => m.Id == message), "message of the other key");

        // An unfinished trace is dumped, and the dump goes to the diagnostics upload.
        run.SendTcp(Wire.MethodInfo(5_000_011, 1, "Shop.Orders", "Get"), Wire.Begin(5_000_011, 1, 1, 1_000_000));
        // Process 5_000_011's trace has begun but not ended, so the dump includes an unfinished
        // trace.
        connector.DumpInternalState(run.Folder("dump"));
        // Uploaded diagnostics are stored under keys that start with the agent id.
        AgentRun.WaitFor(() => run.Api.ReceivedObjects.Any(o => o.Key.StartsWith(run.Store.AgentId.ToString())), "diagnostics upload");

        // Register on the running agent leaves its pipeline the source that DeRegister cancels.
        Assert.Equal(RegistrationStatus.Registered, connector.RegisterAgent().Status);
        // Splitting yields one more piece than there are matches. Counting before deregistering
        // means the wait below needs a new stop, not the one from the trace folder restart.
        var stops = run.Log.Split("MessageProcessor stopped").Length;
        Assert.Equal(RegistrationStatus.Deregistered, connector.DeRegisterAgent().Status);
        AgentRun.WaitFor(() => run.Log.Split("MessageProcessor stopped").Length > stops, "pipeline stopped by DeRegister");
        // Deregistering also removes the agent's registration at the API, and registering again
        // adds exactly one.
        Assert.Empty(run.Api.Registrations);
        Assert.Equal(RegistrationStatus.Registered, connector.RegisterAgent().Status);
        Assert.Single(run.Api.Registrations);
    }
}
