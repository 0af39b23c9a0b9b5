using System.Collections.Specialized;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Diagnostics.Log;
using Mindscape.SyroRia.Common.Providers;
using Xunit;

namespace Common.Tests.Diagnostics;

public class LoggingSessionTests
{
    [Fact]
    public void ASessionIsRecordedListedPackagedUploadedAndDeleted()
    {
        using var folder = new TestFolder();
        var s3Port = FreePort();
        var configuration = new AgentConfiguration(new NameValueCollection
        {
            ["LogDirectoryPath"] = folder.Sub("logs"),
            ["AgentManagementUdpListeningPort"] = FreePort().ToString(),
            ["DiagnosticsUploadEndpoint"] = $"http://127.0.0.1:{s3Port}",
        });
        Directory.CreateDirectory(folder.Sub("logs"));
        File.WriteAllText(folder.Sub("logs", "Agent.log"), "agent log line");
        var store = new AgentSettingsStore(new SettingsFileStore(folder.Sub("settings")), new TestLogger());
        var manager = new LoggingSessionManager(store, configuration, false);
        var output = new StringLogger();

        using (var session = manager.CreateNewSession(output))
        {
            session.Start();
        }

        var recorded = Assert.Single(manager.ListSessions());
        Assert.Equal(recorded.SessionId, manager.GetSession("1").SessionId);
        Assert.True(File.Exists(Path.Combine(recorded.SessionDirectory.FullName, "Agent.log")));
        Assert.Contains(recorded.SessionId, output.ToString());

        manager.ConvertSessionToPackage(recorded);
        var packaged = manager.GetSession(recorded.SessionId);
        Assert.Null(packaged.SessionDirectory);
        using (var zip = ZipFile.OpenRead(packaged.SessionPackage.FullName))
            Assert.Contains(zip.Entries, e => e.Name == "agent.json");

        using var s3 = new HttpListener();
        s3.Prefixes.Add($"http://127.0.0.1:{s3Port}/");
        s3.Start();
        var put = Task.Run(() =>
        {
            var context = s3.GetContext();
            using var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            context.Response.Close();
            return (context.Request.HttpMethod, context.Request.Url!.AbsolutePath, Length: body.Length);
        });
        manager.UploadSession(packaged, _ => { });
        Assert.Equal(("PUT", $"/elrolix-diagnostics/{store.AgentId}/{packaged.SessionPackage.Name}", packaged.SessionPackage.Length), put.Result);

        manager.DeleteSession(packaged);
        Assert.Empty(manager.ListSessions());
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
