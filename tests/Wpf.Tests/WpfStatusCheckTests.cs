using Mindscape.SyroRia.Common.Diagnostics;
using Mindscape.SyroRia.Common.Model;
using Xunit;
using static Wpf.Tests.WpfHelpTabTests;

// The status test points HOME, which is process-wide, at a folder of its own for a moment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wpf.Tests;

/// <summary>The help tab's status checks against the agent and the API stand-in.</summary>
public class WpfStatusCheckTests
{
    [Theory]
    [InlineData(LocalAgent.AcceptedKey, true)]
    [InlineData("DwAODQwLCgkIBwYFBAMCAQA=", false)]
    public async Task EachFlagIsRightWithTheAgentDownAndUp(string apiKey, bool accepted)
    {
        using var run = new LocalAgent(apiKey);

        // The agent down is checked once. In Azure the profiler is looked for under the site's
        // home folder; only the 64-bit one is there.
        if (accepted)
        {
            var home = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", run.Folder.Path);
            var profiler = run.Folder.Sub("SiteExtensions", "Elrolix.AzureAppService.Extension", "Elrolix", "ElrolixProfiler", "latest", "x64", "ElrolixProfiler.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(profiler)!);
            File.WriteAllText(profiler, "");
            var down = AgentStatus.RunStatusChecks(run.Connector, run.Store, true);
            Environment.SetEnvironmentVariable("HOME", home);
            Assert.Equal((false, false, false, false, true), (down.AgentConnected, down.ApiConnected, down.ApiKeyValid, down.ProfilerX86Found, down.ProfilerX64Found));
        }

        run.Start();
        // The agent passes through ServerError while it reads a refusal, so its answer is awaited.
        await Until(() => run.Connector.GetAgentInformation().Status is RegistrationStatus.Registered or RegistrationStatus.ServerErrorInvalidApiKey);
        var up = AgentStatus.RunStatusChecks(run.Connector, run.Store, false);
        Assert.Equal((true, true, accepted), (up.AgentConnected, up.ApiConnected, up.ApiKeyValid));
        Assert.Equal(accepted ? "Your API key is valid." : "Your API key is not valid.", up.ApiKeyStatusMessage);
    }
}
