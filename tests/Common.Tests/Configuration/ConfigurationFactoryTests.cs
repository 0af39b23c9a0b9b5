/*
 * Checks the order in which GetAgentConfiguration layers its sources. The expected values show
 * that environment settings beat app settings, Azure defaults beat app settings, and an unparsable
 * port falls back to its default. HOME, two environment settings and the static
 * AzureConfigurationHelper.InAzure are changed for the test and restored in the finally block.
 */
using System.Collections.Specialized;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Configuration;
using Mindscape.SyroRia.Common.Model;
using Xunit;

namespace Common.Tests.Configuration;

public class ConfigurationFactoryTests
{
    [Fact]
    public void AppSettingsThenAzureDefaultsThenEnvironmentWinAndABadValueFallsBack()
    {
        using var home = new TestFolder();
        // Keeps HOME and InAzure so the finally block can put them back for later tests.
        var saved = (Home: Environment.GetEnvironmentVariable("HOME"), AzureConfigurationHelper.InAzure);
        Environment.SetEnvironmentVariable("HOME", home.Path);
        Environment.SetEnvironmentVariable("Elrolix_LogDirectoryPath", home.Sub("env-logs"));
        Environment.SetEnvironmentVariable("Elrolix_AgentManagementUdpListeningPort", "2791");
        // InAzure is static, so the configuration built below is an AzureConfiguration.
        AzureConfigurationHelper.InAzure = true;
        try
        {
            var appSettings = new NameValueCollection
            {
                ["LogDirectoryPath"] = "app-logs",
                ["SettingsDirectoryPath"] = "app-settings",
                ["TraceUdpListeningPort"] = "3000",
                ["TraceTcpListeningPort"] = "not a port",
                ["AutoStatsRefresh"] = "true",
            };

            var configuration = ConfigurationFactory.GetAgentConfiguration(appSettings, "client-key");

            Assert.IsType<AzureConfiguration>(configuration);
            // The app setting "app-logs" loses to the environment value.
            Assert.Equal(home.Sub("env-logs"), configuration.LogDirectoryPath);
            // The app setting "app-settings" is ignored; the Azure default under HOME is used
            // instead.
            Assert.Equal(home.Sub("Elrolix", "AgentSettings"), configuration.SettingsDirectoryPath);
            // The transmission mode is not among the app settings, so File is expected here as the
            // Azure value.
            Assert.Equal(NetworkTransmissionMode.File, configuration.NetworkTransmissionMode);
            Assert.Equal(3000, configuration.TraceUdpListeningPort);
            // "not a port" cannot be parsed, so the default 2798 is used.
            Assert.Equal(2798, configuration.TraceTcpListeningPort);
            // The environment name includes Udp, yet it sets AgentManagementListeningPort.
            Assert.Equal(2791, configuration.AgentManagementListeningPort);
            Assert.Equal("client-key", configuration.ElrolixClientApiKey);
            // A key given in the app settings counts as a custom setting, and an absent key does
            // not.
            Assert.True(configuration.HasCustomSetting("AutoStatsRefresh"));
            Assert.False(configuration.HasCustomSetting("Missing"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", saved.Home);
            Environment.SetEnvironmentVariable("Elrolix_LogDirectoryPath", null);
            Environment.SetEnvironmentVariable("Elrolix_AgentManagementUdpListeningPort", null);
            AzureConfigurationHelper.InAzure = saved.InAzure;
        }
    }
}
