using Mindscape.SyroRia;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Agent;
using Mindscape.SyroRia.Common.Diagnostics;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.SyroRia.Logging;
using Stubs.ElrolixApi;
using Xunit;
using static Wpf.Tests.WpfHelpTabTests;

// The status test points HOME, which is process-wide, at a folder of its own for a moment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wpf.Tests;

/// <summary>The help tab's status checks against the agent and the API stand-in.</summary>
public class WpfStatusCheckTests
{
    private const string AcceptedKey = "AAECAwQFBgcICQoLDA0ODw==";

    [Theory]
    [InlineData(AcceptedKey, true)]
    [InlineData("DwAODQwLCgkIBwYFBAMCAQA=", false)]
    public async Task EachFlagIsRightWithTheAgentDownAndUp(string apiKey, bool accepted)
    {
        using var folder = new TestFolder();
        File.WriteAllText(folder.Sub("api.json"), $"{{\"ApiKeys\": [\"{AcceptedKey}\"]}}");
        var api = new ElrolixApiServer(0, folder.Sub("api.json"), folder.Sub("api"));
        api.Start();
        var configuration = Configuration(("ApiEndpoint", api.BaseUrl), ("AgentManagementUdpListeningPort", FreeTcpPort().ToString()),
            ("TraceUdpListeningPort", FreeUdpPort().ToString()), ("SettingsDirectoryPath", folder.Sub("settings")),
            ("LogDirectoryPath", folder.Sub("logs")), ("BlacklistDirectoryPath", folder.Sub("blacklist")));
        var logger = new SimpleFileLogger(folder.Sub("utility.log"), LogLevel.Info, configuration.ElrolixClientApiKey);
        var store = new AgentSettingsStore(new SettingsFileStore(configuration.SettingsDirectoryPath), logger, false) { DefaultApiKey = apiKey };
        store.SaveChanges();
        var connector = new AgentConnector(configuration.AgentManagementListeningPort);

        // In Azure the profiler is looked for under the site's home folder; only the 64-bit one is there.
        var home = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", folder.Path);
        var profiler = folder.Sub("SiteExtensions", "Elrolix.AzureAppService.Extension", "Elrolix", "ElrolixProfiler", "latest", "x64", "ElrolixProfiler.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(profiler)!);
        File.WriteAllText(profiler, "");
        var down = AgentStatus.RunStatusChecks(connector, store, true);
        Environment.SetEnvironmentVariable("HOME", home);
        Assert.Equal((false, false, false, false, true), (down.AgentConnected, down.ApiConnected, down.ApiKeyValid, down.ProfilerX86Found, down.ProfilerX64Found));

        var agent = new WorkerHost(new FileAgentLogger(folder.Sub("logs", "SyroRia.log"), LogLevel.Debug, configuration.ElrolixClientApiKey), configuration);
        agent.Start();
        try
        {
            await Until(() => connector.GetAgentInformation().Status is not (RegistrationStatus.ConnectionError or RegistrationStatus.Unknown));
            var up = AgentStatus.RunStatusChecks(connector, store, false);
            Assert.Equal((true, true, accepted), (up.AgentConnected, up.ApiConnected, up.ApiKeyValid));
            Assert.Equal(accepted ? "Your API key is valid." : "Your API key is not valid.", up.ApiKeyStatusMessage);
        }
        finally
        {
            agent.Stop();
            api.Stop();
        }
    }
}
