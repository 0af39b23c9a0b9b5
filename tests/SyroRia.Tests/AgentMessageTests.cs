/*
 * Queues messages at the API for a running agent and checks the agent's answers. Stats returns
 * statistics JSON; blacklist and sampling updates each restore both the blacklist and the sampling
 * settings from the API; Shutdown is answered and ends the agent program. `Response` finds an
 * answer by message id and returns null until the agent has replied.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Mindscape.SyroRia.Common.SamplingModes;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SyroRia.Tests;

public class AgentMessageTests
{
    [Fact]
    public void StatsAndSettingsMessagesQueuedAtTheApiAreCarriedOutAndAnswered()
    {
        using var run = new AgentRun().Start().WaitForPipeline();
        var blacklist = Path.Combine(run.Settings["BlacklistDirectoryPath"], ApiKeySanitizer.Sanitize(AgentRun.Key) + ".txt");

        var stats = run.Api.QueueMessage(AgentRun.Key, "Stats");
        AgentRun.WaitFor(() => Response(run, stats) != null, "stats response");
        // A positive uptime shows the answer holds live statistics.
        Assert.True(JObject.Parse(Response(run, stats))["TraceStatistics"]["UpTime"].Value<double>() > 0);

        // Both update types run the same checks, because each is answered by applying blacklist
        // and settings together.
        foreach (var type in new[] { "BlacklistUpdate", "SamplingSettingsUpdate" })
        {
            // Blacklist and sampling other than the API's, as if they had changed there since.
            run.Store.Reload();
            // Local state is set to differ from the API's (empty blacklist, sampling of 5 in 9, no
            // blacklist file), so only the update can produce the values checked below.
            run.Store.SetUserDefinedBlacklist(ProcessType.Standalone, "sleep", []);
            run.Store.SetSamplingConfiguration(ProcessType.Standalone, "sleep", new SimpleSamplingSettings { SampleAmount = 5, SampleBucketSize = 9 }, []);
            run.Store.SaveChanges();
            File.Delete(blacklist);

            var message = run.Api.QueueMessage(AgentRun.Key, type);
            AgentRun.WaitFor(() => Response(run, message) != null, type + " response");
            Assert.Equal("Blacklist updated.\nAgent settings updated.", Response(run, message));
            Assert.Equal("Shop.Health.Ping", File.ReadAllText(blacklist));
            run.Store.Reload();
            // Sampling is back to the API's 1 in 1.
            Assert.Equal("{\"SampleAmount\":1,\"SampleBucketSize\":1}", run.Store.GetConfiguration(ProcessType.Standalone, "sleep").SamplingConfig);
        }
    }

    [Fact]
    public void AShutdownMessageIsAnsweredAndEndsTheAgent()
    {
        using var run = new AgentRun();
        // Shutdown is tested on the program as a separate process, since only then can its exit be
        // observed.
        var agent = run.StartProgram();
        run.WaitForPipeline();

        var message = run.Api.QueueMessage(AgentRun.Key, "Shutdown");

        // The agent must exit within 30 seconds, after announcing a 10-second delay.
        Assert.True(agent.WaitForExit(30000), "The agent did not end");
        Assert.Equal("Agent will shut down in 10 seconds.", Response(run, message));
    }

    /// <summary>
    /// `SingleOrDefault` also fails the test if one message was answered twice.
    /// </summary>
    static string Response(AgentRun run, long messageId) => run.Api.MessageResponses.SingleOrDefault(m => m.Id == messageId)?.Response;
}
