/*
 * Sets up an agent and a local API server in this process for tests. The constructor writes the
 * server's key and settings file, starts the server, and builds the agent configuration from its
 * address and free ports. It then saves a settings store and opens a connector on the management
 * port. Start launches the agent separately, so a test can check the state before it runs. Dispose
 * stops the agent, then the server, then removes the folder.
 */
using Mindscape.SyroRia;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Agent;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.SyroRia.Logging;
using Stubs.ElrolixApi;
using static Wpf.Tests.WpfHelpTabTests;

namespace Wpf.Tests;

/// <summary>
/// The agent (WorkerHost, as its service starts it) against the cloud API stand-in, both in this
/// process on free ports of 127.0.0.1, with the utility's settings store and connector beside them.
/// </summary>
internal sealed class LocalAgent : IDisposable
{
    public const string AcceptedKey = "AAECAwQFBgcICQoLDA0ODw==";
    public const string Blacklisted = "Example.Web.HealthController.Ping";

    public readonly TestFolder Folder = new();
    public readonly ElrolixApiServer Api;
    public readonly IAgentConfiguration Configuration;
    public readonly ILogger Logger;
    public readonly AgentSettingsStore Store;
    public readonly AgentConnector Connector;
    private WorkerHost _agent;

    public LocalAgent(string defaultApiKey)
    {
        // The file holds one accepted key, with one blacklisted method and default sampling under
        // that key.
        File.WriteAllText(Folder.Sub("api.json"), $$"""
            { "ApiKeys": ["{{AcceptedKey}}"], "Settings": { "{{AcceptedKey}}": { "Blacklist": ["{{Blacklisted}}"],
              "Sampling": { "DefaultSettings": { "SampleOption": "Traces", "SampleAmount": 1, "SampleBucketSize": 1 }, "Overrides": [] } } } }
            """);
        Api = new ElrolixApiServer(0, Folder.Sub("api.json"), Folder.Sub("api"));
        Api.Start();
        // The server must already be started, because its URL and port feed the endpoints and both
        // metadata hosts.
        Configuration = WpfHelpTabTests.Configuration(("ApiEndpoint", Api.BaseUrl), ("AWSMetadataHost", $"127.0.0.1:{Api.Port}"), ("AzureMetadataHost", $"127.0.0.1:{Api.Port}"), ("DiagnosticsUploadEndpoint", Api.BaseUrl), ("AgentManagementUdpListeningPort", FreeTcpPort().ToString()),
            ("TraceUdpListeningPort", FreeUdpPort().ToString()), ("SettingsDirectoryPath", Folder.Sub("settings")),
            ("LogDirectoryPath", Folder.Sub("logs")), ("BlacklistDirectoryPath", Folder.Sub("blacklist")));
        Logger = new SimpleFileLogger(Folder.Sub("utility.log"), LogLevel.Info, Configuration.ElrolixClientApiKey);
        Store = new AgentSettingsStore(new SettingsFileStore(Configuration.SettingsDirectoryPath), Logger, false) { DefaultApiKey = defaultApiKey };
        // Saved at once so the settings files hold the default key before anything reads them.
        Store.SaveChanges();
        Connector = new AgentConnector(Configuration.AgentManagementListeningPort);
    }

    /// <summary>
    /// Empty until the agent writes its log, so polling with Contains stays false instead of
    /// throwing.
    /// </summary>
    public string AgentLog => File.Exists(Folder.Sub("logs", "SyroRia.log")) ? File.ReadAllText(Folder.Sub("logs", "SyroRia.log")) : "";

    public void Start()
    {
        _agent = new WorkerHost(new FileAgentLogger(Folder.Sub("logs", "SyroRia.log"), LogLevel.Debug, Configuration.ElrolixClientApiKey), Configuration);
        _agent.Start();
    }

    public void Dispose()
    {
        // Null-conditional because Start may never have been called.
        _agent?.Stop();
        Api.Stop();
        Folder.Dispose();
    }
}
