/*
 * Runs ServerConfigurator through two paths. For .NET Core apps, it lists, enables, disables and
 * restarts them through an AgentSettingsStore kept in a temporary folder. For IIS pools, it
 * enables and disables profiling by rewriting the applicationHost.config file named in
 * Elrolix_IISConfigPath.
 */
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
        // The store keeps its settings in the test folder, so the last assertion can read them
        // back through a new store.
        var store = new AgentSettingsStore(new SettingsFileStore(folder.Path), logger);
        var configurator = new ServerConfigurator(logger, store, new AgentConfiguration(new NameValueCollection()), new Version(1, 0), inAzure: false);
        // The test host is a running "dotnet" process, listed by its assembly and not enabled.
        var running = configurator.GetConfigurations(ProcessType.DotNetCore).Cast<DotNetCoreConfiguration>().ToList();
        // testhost.dll is running, and App.dll is neither running nor configured yet.
        Assert.Contains(running, c => c.Identifier == "testhost.dll" && c.Status == "Running" && !c.IsEnabled);
        Assert.DoesNotContain(running, c => c.Identifier == "App.dll");

        // An app that is not running can still be enabled; the API key and startup period go into
        // the settings store.
        Assert.True(configurator.Enable(ProcessType.DotNetCore, new DotNetCoreConfiguration("App.dll", null) { ApiKey = "key", StartupPeriod = 30 }));
        // reload: true makes the configurator read the store again instead of using its earlier
        // list.
        var listed = (DotNetCoreConfiguration)Assert.Single(configurator.GetConfigurations(ProcessType.DotNetCore, reload: true), c => c.Identifier == "App.dll");
        // Enabled and carrying its settings, but still not running.
        Assert.Equal((true, "key", 30, "Not running"), (listed.IsEnabled, listed.ApiKey, listed.StartupPeriod, listed.Status));

        Assert.True(configurator.Disable(ProcessType.DotNetCore, listed));
        // Restart reports false for this app, which is disabled and not running.
        Assert.False(configurator.Restart(ProcessType.DotNetCore, listed));
        Assert.False(configurator.GetConfiguration(ProcessType.DotNetCore, "App.dll", reload: true).IsEnabled);
        // A fresh store over the same folder shows that Disable reached the stored settings.
        Assert.False(new AgentSettingsStore(new SettingsFileStore(folder.Path), logger).GetConfiguration(ProcessType.DotNetCore, "App.dll").Enabled);
    }

    [Fact]
    public void AnIisPoolIsEnabledAndDisabledThroughItsEnvironment()
    {
        using var folder = new TestFolder();
        var config = folder.Sub("applicationHost.config");
        // A minimal config with a single pool, Shop, so GetConfigurations lists exactly one.
        File.WriteAllText(config, "<configuration><system.applicationHost><applicationPools><add name=\"Shop\" /></applicationPools></system.applicationHost></configuration>");
        Environment.SetEnvironmentVariable("Elrolix_IISConfigPath", config);
        try
        {
            var logger = new TestLogger();
            // Sets the folder in which the enabled pool's blacklist file is named.
            var settings = new NameValueCollection { ["BlacklistDirectoryPath"] = folder.Sub("blacklist") };
            var configurator = new ServerConfigurator(logger, new AgentSettingsStore(new SettingsFileStore(folder.Path), logger), new AgentConfiguration(settings), new Version(1, 0), inAzure: false);
            var pool = Assert.Single(configurator.GetConfigurations(ProcessType.IIS));
            // Twenty-four base64 characters make 16 bytes, enough for the key to pass validation.
            pool.ApiKey = "AAECAwQFBgcICQoLDA0ODw==";

            Assert.True(configurator.Enable(ProcessType.IIS, pool));
            // Enable writes profiling variables into the config file itself.
            Assert.Contains("name=\"COR_ENABLE_PROFILING\" value=\"1\"", File.ReadAllText(config));
            // The blacklist path written for the pool is the sanitized key plus ".txt", inside
            // BlacklistDirectoryPath.
            Assert.Contains(folder.Sub("blacklist", ApiKeySanitizer.Sanitize(pool.ApiKey) + ".txt"), File.ReadAllText(config));
            Assert.True(configurator.GetConfiguration(ProcessType.IIS, "Shop", reload: true).IsEnabled);

            Assert.True(configurator.Disable(ProcessType.IIS, pool));
            // Disable removes every variable whose name contains PROFILING, not just sets it to 0.
            Assert.DoesNotContain("PROFILING", File.ReadAllText(config));
        }
        finally
        {
            Environment.SetEnvironmentVariable("Elrolix_IISConfigPath", null);
        }
    }
}
