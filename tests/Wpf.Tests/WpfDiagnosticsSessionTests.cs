using Mindscape.SyroRia.Common.Diagnostics.Commands;
using Mindscape.SyroRia.Common.Diagnostics.Log;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.Providers;
using Stubs.ElrolixApi;
using Xunit;
using static Wpf.Tests.WpfHelpTabTests;

namespace Wpf.Tests;

/// <summary>The help tab's diagnostics sessions, through the commands its buttons run.</summary>
public class WpfDiagnosticsSessionTests
{
    [Fact]
    public async Task ASessionIsRecordedUntilCompletedUploadedToTheStandInAndDeleted()
    {
        using var folder = new TestFolder();
        File.WriteAllText(folder.Sub("api.json"), "{}");
        var api = new ElrolixApiServer(0, folder.Sub("api.json"), folder.Sub("api"));
        api.Start();
        var configuration = Configuration(("LogDirectoryPath", folder.Sub("logs")), ("DiagnosticsUploadEndpoint", api.BaseUrl),
            ("AgentManagementUdpListeningPort", FreeTcpPort().ToString()));
        var logger = new SimpleFileLogger(folder.Sub("utility.log"), LogLevel.Info, configuration.ElrolixClientApiKey);
        var manager = new LoggingSessionManager(new AgentSettingsStore(new SettingsFileStore(folder.Sub("settings")), logger, false), configuration, false);
        var output = new StringLogger();

        var session = new LogCommand(manager, TimeSpan.Zero, output);
        var recording = Task.Run(session.Execute);
        await Until(() => manager.ListSessions().Count == 1);
        Assert.False(recording.IsCompleted);
        session.Complete();
        await recording;
        var recorded = Assert.Single(manager.ListSessions());
        Assert.True(File.Exists(Path.Combine(recorded.SessionDirectory.FullName, "agent.json")));

        new UploadSessionCommand(manager, recorded.SessionId, output).Execute();
        api.Stop();
        Assert.EndsWith("-" + recorded.SessionId + ".zip", Assert.Single(api.ReceivedObjects).Key);
        Assert.Empty(manager.ListSessions());

        // A duration ends the recording by itself.
        new LogCommand(manager, TimeSpan.FromMilliseconds(10), output).Execute();
        new DeleteSessionCommand(manager, "1", output).Execute();
        Assert.Empty(manager.ListSessions());
        new DeleteSessionCommand(manager, "1", output).Execute();
        Assert.EndsWith("Session not found." + Environment.NewLine, output.ToString());
    }
}
