using System.Collections.Specialized;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Mindscape.SyroRia.Common.ProfilerConfiguration.Implementation;
using Mindscape.SyroRia.Common.Providers;
using Xunit;

namespace Common.Tests.ProfilerConfiguration;

public class ServerConfiguratorTests
{
    [Fact]
    public void ADotNetCoreConfigurationIsListedEnabledAndDisabled()
    {
        using var folder = new TestFolder();
        var logger = new TestLogger();
        var store = new AgentSettingsStore(new SettingsFileStore(folder.Path), logger);
        var configurator = new ServerConfigurator(logger, store, new AgentConfiguration(new NameValueCollection()), new Version(1, 0), inAzure: false);
        Assert.Empty(configurator.GetConfigurations(ProcessType.DotNetCore));

        Assert.True(configurator.Enable(ProcessType.DotNetCore, new DotNetCoreConfiguration("App.dll", null) { ApiKey = "key", StartupPeriod = 30 }));
        var listed = (DotNetCoreConfiguration)Assert.Single(configurator.GetConfigurations(ProcessType.DotNetCore, reload: true));
        Assert.Equal((true, "key", 30, "Not running"), (listed.IsEnabled, listed.ApiKey, listed.StartupPeriod, listed.Status));

        Assert.True(configurator.Disable(ProcessType.DotNetCore, listed));
        Assert.False(configurator.Restart(ProcessType.DotNetCore, listed));
        Assert.False(configurator.GetConfiguration(ProcessType.DotNetCore, "App.dll", reload: true).IsEnabled);
        Assert.False(new AgentSettingsStore(new SettingsFileStore(folder.Path), logger).GetConfiguration(ProcessType.DotNetCore, "App.dll").Enabled);
    }
}
