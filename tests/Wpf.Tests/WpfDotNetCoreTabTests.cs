using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Mindscape.SyroRia.Common.ProfilerConfiguration.Implementation;
using Mindscape.SyroRia.Common.Utilities;
using Xunit;
using static Wpf.Tests.WpfHelpTabTests;

namespace Wpf.Tests;

/// <summary>The .NET Core tab and its instructions window.</summary>
public class WpfDotNetCoreTabTests
{
    [Fact]
    public async Task RegisteringAnAssemblyReloadsTheAgentWhichWritesTheBlacklistTheInstructionsName()
    {
        using var run = new LocalAgent(LocalAgent.AcceptedKey);
        run.Start();
        await Until(() => run.AgentLog.Contains("Initialization completed"));
        var configurator = new ServerConfigurator(run.Logger, run.Store, run.Configuration, new Version(1, 0), false);

        // As the tab's Register button does: settings saved, the agent told, then profiling enabled.
        var registered = new DotNetCoreConfiguration("App.dll", null) { ApiKey = LocalAgent.AcceptedKey, StartupPeriod = 30 };
        run.Store.SetConfiguration(ProcessType.DotNetCore, registered);
        run.Store.SaveChanges();
        var reload = run.Connector.ReloadApiSettings();
        Assert.True(reload.Success, reload.Message);
        run.Store.Reload();
        Assert.True(configurator.Enable(ProcessType.DotNetCore, registered));

        // The grid lists the enabled ones; the agent adds the .NET Core processes it sees, not enabled.
        var listed = Assert.Single(configurator.GetConfigurations(ProcessType.DotNetCore, true), c => c.IsEnabled);
        Assert.Equal(("App.dll", true, 30), (listed.Identifier, listed.IsEnabled, listed.StartupPeriod));
        Assert.Equal(LocalAgent.Blacklisted, File.ReadAllText(BlacklistUtils.GetBlacklistFilePath(run.Configuration, listed.ApiKey)));
    }
}
