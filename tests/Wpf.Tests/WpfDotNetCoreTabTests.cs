using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Mindscape.SyroRia.Common.ProfilerConfiguration.Implementation;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.SyroRia.Common.Utilities;
using Mindscape.SyroRia.Services.Blacklist;
using Xunit;
using static Wpf.Tests.WpfHelpTabTests;

namespace Wpf.Tests;

/// <summary>The .NET Core tab and its instructions window.</summary>
public class WpfDotNetCoreTabTests
{
    [Fact]
    public void TheInstructionsNameTheBlacklistFileTheAgentWritesForTheRegisteredKey()
    {
        using var folder = new TestFolder();
        const string apiKey = "AAECAwQFBgcICQoLDA0ODw==";
        var configuration = Configuration(("BlacklistDirectoryPath", folder.Sub("blacklist")));
        var logger = new SimpleFileLogger(folder.Sub("utility.log"), LogLevel.Info, configuration.ElrolixClientApiKey);
        var store = new AgentSettingsStore(new SettingsFileStore(folder.Sub("settings")), logger, false);
        var registered = new DotNetCoreConfiguration("App.dll", null) { ApiKey = apiKey, StartupPeriod = 60 };
        new ServerConfigurator(logger, store, configuration, new Version(1, 0), false).Enable(ProcessType.DotNetCore, registered);
        store.SetUserDefinedBlacklist(ProcessType.DotNetCore, "App.dll", ["Example.Web.HealthController.Ping"]);

        Assert.True(new BlacklistFileWriterService(configuration.BlacklistDirectoryPath, logger, store, false).WriteBlacklistFiles());

        var instructionsPath = BlacklistUtils.GetBlacklistFilePath(configuration, registered.ApiKey);
        Assert.Equal("Example.Web.HealthController.Ping", File.ReadAllText(instructionsPath));
    }
}
