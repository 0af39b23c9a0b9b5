using System.Collections.Specialized;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Agent;
using Mindscape.SyroRia.Common.Configuration;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Mindscape.SyroRia.Common.ProfilerConfiguration.Implementation;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Model.WireProtocol;
using Mindscape.SyroRia.Statistics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stubs.ElrolixApi;
using Xunit;
using static SyroRia.Tests.Wire;

namespace SyroRia.Tests;

public class AgentServiceTests
{
    [Fact]
    public void SyroRiaWithoutArgumentsRegistersFetchesSettingsAndWritesTheBlacklistFiles()
    {
        using var run = new AgentRun();
        run.StartProgram();

        AgentRun.WaitFor(() => run.Api.Registrations.ContainsKey(run.Store.AgentId), "registration");
        var blacklist = Path.Combine(run.Settings["BlacklistDirectoryPath"], ApiKeySanitizer.Sanitize(AgentRun.Key) + ".txt");
        AgentRun.WaitFor(() => AgentRun.ReadOrEmpty(blacklist) == "Shop.Health.Ping", "blacklist file");
        run.Store.Reload();
        Assert.Equal(["Shop.Health.Ping"], run.Store.GetConfiguration(ProcessType.Standalone, "sleep").UserDefinedBlacklist);
        Assert.Equal(RegistrationStatus.Registered, run.Connector.GetAgentInformation().Status);
    }

    [Fact]
    public void AnUnknownKeyIsRefusedAndTheAgentReportsIt()
    {
        using var run = new AgentRun(defaultApiKey: AgentRun.UnknownKey).Start();

        // Registration.log is written after the status is set.
        AgentRun.WaitFor(() => run.Connector.GetAgentInformation().Status == RegistrationStatus.ServerErrorInvalidApiKey
            && File.Exists(Path.Combine(run.Settings["SettingsDirectoryPath"], "Registration.log")), "invalid key status and registration log");
        Assert.Empty(run.Api.Registrations);
        // Statistics are answered before any pipeline has started.
        Assert.Equal(0, JObject.Parse(run.Connector.DumpStatistics())["TraceStatistics"]["TotalProcessed"].Value<int>());
    }

    [Fact]
    public void AnAgentIdRegisteredFromAnotherHostIsReplacedByANewOneThatRegisters()
    {
        var clashing = Guid.Empty;
        using var run = new AgentRun(AgentRun.Key, (data, agentId) => data.Agents[(clashing = agentId).ToString()] = "another-host").Start();

        // The agent saves its new id after the API has answered, so the store is read until it holds it.
        AgentRun.WaitFor(() => { run.Store.Reload(); return run.Store.AgentId != clashing && run.Api.Registrations.ContainsKey(run.Store.AgentId); }, "registration under a new id");
        Assert.Equal(Environment.MachineName, run.Api.Registrations[run.Store.AgentId].HostName);
    }

    [Fact]
    public void InAzureAppServiceTheKeyOfItsSettingRegistersTheSiteAndThePipelineRuns()
    {
        using var run = new AgentRun(defaultApiKey: null);
        run.StartProgram(("WEBSITE_SITE_NAME", "shop-site"), ("WEBSITE_INSTANCE_ID", "instance-1"), ("HOME", run.Folder("home")), ("Elrolix_ApiKey", AgentRun.Key));

        // A live-blacklist save keeps the site's stored configuration IIS, so a process seen after it is delivered.
        run.WaitForPipeline().SendTcp(AgentDiagnosticsTests.QuickLeafCalls(5_000_101));
        var blacklist = Path.Combine(run.Settings["BlacklistDirectoryPath"], ApiKeySanitizer.Sanitize(AgentRun.Key) + ".txt");
        AgentRun.WaitFor(() => AgentRun.ReadOrEmpty(blacklist).Contains("L-Shop.Cache::Hit"), "live blacklist entry");
        run.SendTcp(AgentRun.Trace(5_000_100));

        AgentRun.WaitFor(() => run.Api.ReceivedBundles.Any(b => b.Bundle.ProcessId == 5_000_100), "bundle");
        var received = run.Api.ReceivedBundles.Single(b => b.Bundle.ProcessId == 5_000_100);
        Assert.Equal(AgentRun.Key, received.ApiKey);
        Assert.True(received.Bundle.PrimaryTrace.Tags.Contains("Hostname:shop-site") && received.Bundle.PrimaryTrace.Tags.Contains("InstanceId:instance-1"));
        run.Store.Reload();
        Assert.Single(run.Store.GetConfigurations(ProcessType.IIS));
    }

    [Fact]
    public void WithAutoStatsRefreshTheStatisticsOfTheWorkerHostAreRefreshedEveryThreeSeconds()
    {
        var started = DateTime.UtcNow;
        using var run = new AgentRun(("AutoStatsRefresh", "true")).Start();
        var refreshes = new List<double>();
        run.Services.GetRequiredService<AgentStatistics>().RefreshRequested += (sender, args) => { lock (refreshes) refreshes.Add((DateTime.UtcNow - started).TotalSeconds); };

        AgentRun.WaitFor(() => { lock (refreshes) return refreshes.Count >= 2; }, "two refreshes");

        // The timer ticks at 3 s, 6 s, ... after the start, and a tick never comes early.
        lock (refreshes) Assert.True(refreshes[0] >= 3 && refreshes[1] >= 6, string.Join(", ", refreshes));
        Assert.True(run.Services.GetRequiredService<AgentStatistics>().TraceStatistics.UpTime > 0);
    }
}

/// <summary>
/// One agent against the cloud API stand-in, which runs here on a free port of 127.0.0.1, with
/// folders, ports and a pipe of its own; the agent runs in this process as the program builds it,
/// or as the program itself.
/// </summary>
sealed class AgentRun : IDisposable
{
    public const string Key = "QUJDREVGR0hJSktMTU5PUFFSU1RVVldY";
    public const string OtherKey = "WllYV1ZVVFNSUVBPTk1MS0pJSEdGRURD";
    public const string UnknownKey = "dW5rbm93bi1rZXktb2YtdGhlLXRlc3Rz";

    public readonly string Root = Directory.CreateTempSubdirectory("syroria-agent-").FullName;
    public readonly ElrolixApiServer Api;
    public readonly Dictionary<string, string> Settings;
    public readonly AgentSettingsStore Store;
    public readonly AgentConnector Connector;
    readonly StringBuilder _output = new();
    IHost _host;
    Process _process;

    public AgentRun(params (string Key, string Value)[] settings) : this(Key, null, settings)
    {
    }

    /// <summary>
    /// The stand-in accepts Key and OtherKey and has settings for Key; the agent's store has the
    /// default key and Key for standalone processes named "sleep". apiData changes what the
    /// stand-in starts with.
    /// </summary>
    public AgentRun(string defaultApiKey, Action<ElrolixApiData, Guid> apiData = null, params (string Key, string Value)[] settings)
    {
        Store = new AgentSettingsStore(new SettingsFileStore(Folder("settings")), new TestLogger(), autoSave: false);
        Store.DefaultApiKey = defaultApiKey;
        Store.SetConfiguration(ProcessType.Standalone, new ProfilerConfigurationModel("sleep") { ApiKey = Key, IsEnabled = true });
        Store.SaveChanges();

        var data = new ElrolixApiData
        {
            ApiKeys = { Key, OtherKey },
            Settings = { [Key] = JToken.Parse("{ Sampling: { DefaultSettings: { SampleOption: 'Traces', SampleAmount: 1, SampleBucketSize: 1 }, Overrides: [] }, Blacklist: [ 'Shop.Health.Ping' ] }") },
            AwsMetadata = { ["instance-id"] = "i-0abc", ["placement/availability-zone"] = "zone-1a" },
            AzureMetadata = JObject.Parse("{ compute: { vmId: 'vm-1', name: 'azure-vm', location: 'region-1' } }"),
        };
        apiData?.Invoke(data, Store.AgentId);
        File.WriteAllText(Path.Combine(Root, "api.json"), JsonConvert.SerializeObject(data));
        Api = new ElrolixApiServer(0, Path.Combine(Root, "api.json"), Folder("api"));
        Api.Start();

        var metadataHost = "127.0.0.1:" + Api.Port;
        Settings = new Dictionary<string, string>
        {
            ["ApiEndpoint"] = Api.BaseUrl, ["AWSMetadataHost"] = metadataHost, ["AzureMetadataHost"] = metadataHost, ["DiagnosticsUploadEndpoint"] = Api.BaseUrl,
            ["SettingsDirectoryPath"] = Folder("settings"), ["LogDirectoryPath"] = Folder("logs"), ["BlacklistDirectoryPath"] = Folder("blacklist"),
            ["TraceFolder"] = Folder("traces"), ["LocalInboundTraceFolder"] = Folder("inbound"), ["ProfilerCommandStreamFilePath"] = Folder("commands"),
            ["AgentManagementUdpListeningPort"] = FreePort().ToString(), ["TraceTcpListeningPort"] = FreePort().ToString(),
            ["TraceUdpListeningPort"] = FreePort(SocketType.Dgram).ToString(), ["DebugEndpoint"] = $"http://127.0.0.1:{FreePort()}/",
            ["TraceListenPipeName"] = "syroria-" + Guid.NewGuid().ToString("N"), ["NetworkTransmissionMode"] = "Udp, Tcp, NamedPipe, File",
            ["PollForMessagesInterval"] = "00:00:01", ["LogLevel"] = "Debug",
        };
        foreach (var (key, value) in settings) Settings[key] = value;
        Connector = new AgentConnector(int.Parse(Settings["AgentManagementUdpListeningPort"]));
    }

    public string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    public IServiceProvider Services => _host.Services;

    public IAgentConfiguration Configuration { get; private set; }

    public IAgentLogger Logger { get; private set; }

    /// <summary>
    /// Starts the agent here, built as the program builds it, on settings given as app settings.
    /// </summary>
    public AgentRun Start()
    {
        var appSettings = new NameValueCollection();
        foreach (var (key, value) in Settings) appSettings[key] = value;
        Configuration = ConfigurationFactory.GetAgentConfiguration(appSettings);
        Logger = new FileAgentLogger(Path.Combine(Root, "agent.log"), Configuration.LogLevel, null);
        _host = Program.BuildAgentHost(Configuration, Logger);
        _host.Start();
        return this;
    }

    /// <summary>
    /// Starts the program, `SyroRia` without arguments, on settings given as Elrolix_ variables.
    /// </summary>
    public Process StartProgram(params (string Name, string Value)[] environment)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(typeof(Program).Assembly.Location);
        foreach (var (key, value) in Settings) info.Environment["Elrolix_" + key] = value;
        foreach (var (name, value) in environment) info.Environment[name] = value;
        _process = Process.Start(info)!;
        DataReceivedEventHandler collect = (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.OutputDataReceived += collect;
        _process.ErrorDataReceived += collect;
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        return _process;
    }

    /// <summary>
    /// What the agent logged: its log file here, its console output as the program.
    /// </summary>
    public string Log
    {
        get
        {
            lock (_output) if (_process != null) return _output.ToString();
            var file = Path.Combine(Root, "agent.log");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }
    }

    /// <summary>
    /// Waits until the pipeline, which starts on registration, listens on every channel.
    /// </summary>
    public AgentRun WaitForPipeline(int starts = 1)
    {
        WaitFor(() => Log.Split("Initialization completed").Length > starts, "pipeline start", seconds: 60);
        Thread.Sleep(500);
        return this;
    }

    /// <summary>
    /// A finished request on one thread: Shop.Orders.Get calling Shop.Orders.Load, 50 ms in all.
    /// </summary>
    public static byte[][] Trace(int processId, int threadId = 1) =>
    [
        Command(CommandType.CT_PROCESS_FREQUENCY, processId, body: w => w.Write(10_000_000UL)),
        MethodInfo(processId, 1, "Shop.Orders", "Get"), MethodInfo(processId, 2, "Shop.Orders", "Load"),
        Begin(processId, threadId, 1, 1_000_000), Begin(processId, threadId, 2, 1_000_100),
        End(processId, threadId, 2, 1_200_000), End(processId, threadId, 1, 1_500_000),
        Command(CommandType.CT_THREAD_END, processId, threadId),
    ];

    public void SendTcp(params byte[][] commands)
    {
        using var client = new TcpClient("127.0.0.1", int.Parse(Settings["TraceTcpListeningPort"]));
        foreach (var command in commands) client.GetStream().Write(command);
        Thread.Sleep(200);
    }

    public void SendUdp(IPAddress address, params byte[][] commands)
    {
        using var client = new UdpClient();
        client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 0);
        foreach (var command in commands) client.Send(command, command.Length, new IPEndPoint(address, int.Parse(Settings["TraceUdpListeningPort"])));
    }

    /// <summary>
    /// The commands go as one batch, so that one read of the pipe is one packet.
    /// </summary>
    public void SendPipe(int processId, params byte[][] commands)
    {
        using var pipe = new NamedPipeClientStream(".", Settings["TraceListenPipeName"], PipeDirection.Out);
        pipe.Connect(10000);
        pipe.Write(Batch(processId, 1, commands));
        Thread.Sleep(200);
    }

    /// <summary>
    /// A command stream file as the profiler shares it: 2048 blocks of 32 KB, one command a block
    /// from block 1, the write and read block indexes at bytes 279 and 283 of block 0. It is moved
    /// in open and unshared, so the agent can open it only once the returned stream is disposed.
    /// </summary>
    public FileStream SendFile(int processId, params byte[][] commands)
    {
        var stream = new byte[2048 * 32768];
        for (var i = 0; i < commands.Length; i++) commands[i].CopyTo(stream, (i + 1) * 32768);
        BitConverter.GetBytes(commands.Length + 1).CopyTo(stream, 279);
        BitConverter.GetBytes(1).CopyTo(stream, 283);
        var folder = Folder("staging/" + processId);
        var file = Path.Combine(folder, "0001.stream");
        File.WriteAllBytes(file, stream);
        var held = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None);
        Directory.Move(folder, Path.Combine(Settings["ProfilerCommandStreamFilePath"], processId.ToString()));
        return held;
    }

    /// <summary>
    /// The agent deletes and rewrites its blacklist files, so a read may fall between the two.
    /// </summary>
    public static string ReadOrEmpty(string path)
    {
        try { return File.ReadAllText(path); } catch (FileNotFoundException) { return ""; }
    }

    public static void WaitFor(Func<bool> condition, string what, int seconds = 30, int pause = 100)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !condition(); Thread.Sleep(pause))
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
        }
    }

    static int FreePort(SocketType type = SocketType.Stream)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    public void Dispose()
    {
        if (_host != null)
        {
            _host.StopAsync().Wait(TimeSpan.FromSeconds(10));
            _host.Dispose();
        }

        if (_process is { HasExited: false })
        {
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit(10000);
        }

        Api.Stop();
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
