/*
 * Saves an API key, sampling settings, blacklists and an enabled flag for one .NET Core app
 * through AgentSettingsStore. It then reads them back through a second store over the same folder,
 * which shows that each setting reaches the files and survives a reload.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.SyroRia.Common.SamplingModes;
using Xunit;

namespace Common.Tests.Providers;

public class AgentSettingsStoreTests
{
    [Fact]
    public void AgentIdKeyAndProcessConfigurationsSurviveASaveAndAReload()
    {
        using var folder = new TestFolder();
        // The settings live in a subfolder that does not exist yet, so the store must create it.
        var store = new AgentSettingsStore(new SettingsFileStore(folder.Sub("settings")), new TestLogger());
        store.DefaultApiKey = "default-key";
        var samplingOverride = new SamplingOverride { Name = "GET /home", SamplingMethod = DataSamplingMethod.Simple, SampleAmount = 1, SampleBucketSize = 4 };
        var sampling = new TraceThumbprintSamplingSettings { SampleAmount = 3, SampleIntervalAmount = 2, SampleIntervalOption = SamplingOption.Hours };
        // Passing TraceThumbprintSamplingSettings sets the stored sampling method to Thumbprint,
        // which is asserted below.
        store.SetSamplingConfiguration(ProcessType.DotNetCore, "App.dll", sampling, [samplingOverride]);
        store.SetLiveBlacklists(ProcessType.DotNetCore, "App.dll", [new LiveBlacklistConfiguration { ClassMethodName = "A.Quick", Enabled = true }]);
        store.SetUserDefinedBlacklist(ProcessType.DotNetCore, "App.dll", ["B.Chatty"]);
        store.SetEnabled(ProcessType.DotNetCore, "App.dll", true);

        // A new store over the same folder has only the files to go on.
        var reloaded = new AgentSettingsStore(new SettingsFileStore(folder.Sub("settings")), new TestLogger());

        // The agent id is never set by the test, so it must be created once and stored, not made
        // again on load.
        Assert.Equal(store.AgentId, reloaded.AgentId);
        Assert.Equal("default-key", reloaded.DefaultApiKey);
        var configuration = reloaded.GetConfiguration(ProcessType.DotNetCore, "App.dll");
        Assert.True(configuration.Enabled);
        Assert.Equal(DataSamplingMethod.Thumbprint, configuration.SamplingMethod);
        Assert.Equal(["B.Chatty"], configuration.UserDefinedBlacklist);
        Assert.Equal("A.Quick", Assert.Single(configuration.LiveBlacklists).ClassMethodName);
        Assert.Equal("GET /home", Assert.Single(configuration.SamplingOverrides).Name);
        // Nothing was saved for IIS, so its list is empty rather than null.
        Assert.Empty(reloaded.GetConfigurations(ProcessType.IIS));
    }
}
