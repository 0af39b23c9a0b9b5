/*
 * Runs the CLI's app commands against a real local management service and checks their exit codes,
 * JSON, table output and the pool variables they write. One AppAgent instance is shared by every
 * test in the collection. It points process-wide environment variables at a temporary root, writes
 * an IIS configuration with one pool and one site, starts the service on a free port, and launches
 * shell-script workers named after that pool. Each Run builds the CLI again and swaps the global
 * console writer, so tests that ran at once would clobber each other's output and settings.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using Elrolix.ConfigurationUtil.ProcessDetection;
using Microsoft.Web.Administration;
using Mindscape.SyroRia.Common.Management;
using Mindscape.SyroRia.Services.ApplicationManagement;
using Spectre.Console;
using SyroRia.Host.Management;
using Xunit;

namespace SyroRia.Tests;

[CollectionDefinition(nameof(AppAgent), DisableParallelization = true)]
public sealed class AppAgentCollection : ICollectionFixture<AppAgent>;

/// <summary>
/// The agent's local management API on a free port, with an applicationHost.config of one pool
/// (AppCommandsPool, site AppCommandsSite) and an installed profiler under a temporary root.
/// </summary>
public sealed class AppAgent : IDisposable
{
    /// <summary>
    /// The constructor overrides these variables and Dispose restores them by the same index, so
    /// this order must match _saved.
    /// </summary>
    private static readonly string[] Settings = ["Elrolix_SettingsDirectoryPath", "Elrolix_IISConfigPath", "ProgramW6432"];
    /// <summary>
    /// Field initializers run before the constructor body, so this holds the values in force before
    /// they are overwritten. A null entry restores its variable as unset.
    /// </summary>
    private readonly string[] _saved = Settings.Select(Environment.GetEnvironmentVariable).ToArray();
    public readonly string Root = Directory.CreateTempSubdirectory("syroria-app").FullName;
    public readonly LocalManagementService Service;
    public readonly int Port = FreePort();

    public AppAgent()
    {
        Environment.SetEnvironmentVariable(Settings[0], Path.Combine(Root, "settings"));
        Environment.SetEnvironmentVariable(Settings[1], Path.Combine(Root, "applicationHost.config"));
        // ProgramW6432 names the 64-bit program files folder on Windows. Pointing it at Root
        // places the empty profiler DLL written next inside that folder.
        Environment.SetEnvironmentVariable(Settings[2], Root);
        var profiler = Directory.CreateDirectory(Path.Combine(Root, "Elrolix", "ElrolixProfiler", "latest", "x64")).FullName;
        File.WriteAllText(Path.Combine(profiler, "ElrolixProfiler.dll"), string.Empty);
        // The pool starts with an empty environmentVariables element, and PoolVariables later
        // reads back whatever the commands add to it.
        File.WriteAllText(Path.Combine(Root, "applicationHost.config"), $"""
            <configuration><system.applicationHost>
              <applicationPools><add name="AppCommandsPool" managedRuntimeVersion="v4.0"><environmentVariables /></add></applicationPools>
              <sites><site name="AppCommandsSite"><application path="/" applicationPool="AppCommandsPool"><virtualDirectory path="/" physicalPath="{Root}" /></application></site></sites>
            </system.applicationHost></configuration>
            """);
        // The script loops forever, so a worker started from it stays alive until StopWorkers
        // kills it.
        File.WriteAllText(Path.Combine(Root, "w3wp"), "#!/bin/sh\nwhile :; do sleep 1; done\n");
        // Read, write and execute for the owner and read and execute for everyone else. Without an
        // execute bit Process.Start could not run the script.
        File.SetUnixFileMode(Path.Combine(Root, "w3wp"), (UnixFileMode)0b111_101_101);
        // The service keeps its settings in the same folder the first variable names. The API test
        // later reads the valid credential from there.
        Service = new LocalManagementService(Path.Combine(Root, "settings"), $"http://localhost:{Port}/");
        Service.Start();
    }

    public static int FreePort()
    {
        // Port 0 lets the operating system pick an unused port. Stopping the listener releases the
        // number so the service, or a client meant to find nothing, can use it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A stand-in IIS worker process of AppCommandsPool.</summary>
    public int StartWorker(string apiKey = null)
    {
        // The pool name goes in as -ap AppCommandsPool. The script path under Root is what
        // StopWorkers matches later.
        var info = new ProcessStartInfo(Path.Combine(Root, "w3wp")) { ArgumentList = { "-ap", "AppCommandsPool" } };
        // The worker's environment carries the API key variable only when a key is given. The
        // details test expects that variable to come back redacted.
        if (apiKey != null) info.Environment["PROTON_API_KEY"] = apiKey;
        // Disposing the Process object only releases its handle, so the script keeps running until
        // StopWorkers.
        using var process = Process.Start(info)!;
        return process.Id;
    }

    /// <summary>
    /// Single throws unless the pool reports exactly one worker, so callers read this only while
    /// one worker is running.
    /// </summary>
    public int Worker => new ServerManager().ApplicationPools["AppCommandsPool"].WorkerProcesses.Single().ProcessId;

    /// <summary>
    /// The configuration has one pool, so there is one environmentVariables element. An empty
    /// element yields an empty dictionary, and a name written twice makes ToDictionary throw.
    /// </summary>
    public Dictionary<string, string> PoolVariables() => XDocument.Load(Path.Combine(Root, "applicationHost.config"))
        .Descendants("environmentVariables").Single().Elements("add")
        .ToDictionary(e => (string)e.Attribute("name"), e => (string)e.Attribute("value"));

    /// <summary>Runs the CLI as Program builds it, with this agent's client unless one is given.</summary>
    public async Task<(int ExitCode, string Output)> Run(string[] args, string apiKey = null, bool elevated = true, IAgentLocalApiClient client = null)
    {
        var output = new StringWriter();
        // Replaces the global console so that everything the commands print lands in this writer
        // as plain text, with no ANSI codes or colors.
        AnsiConsole.Console = AnsiConsole.Create(new AnsiConsoleSettings { Out = new AnsiConsoleOutput(output), Ansi = AnsiSupport.No, ColorSystem = ColorSystemSupport.NoColors });
        // A wide profile keeps table rows on one line. Substring checks such as the site name, or
        // the process id with a space on each side, depend on that.
        AnsiConsole.Console.Profile.Width = 250;
        // The CLI is built fresh on each run with the chosen client, the given elevation and a key
        // source that returns apiKey.
        var exitCode = await Program.CreateCommandApp(client ?? Client(Port), new Privilege(elevated), new KeyInput(apiKey)).RunAsync(args);
        return (exitCode, output.ToString());
    }

    public static AgentLocalApiClient Client(int port) => new(new PortHandler(port));

    public void StopWorkers()
    {
        // /proc/<id>/cmdline holds the script path, so only workers started from this fixture's
        // Root are killed and other w3wp processes are left running.
        foreach (var process in Process.GetProcessesByName("w3wp").Where(p => File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(Root)))
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    public void Dispose()
    {
        // The service stops first, then the workers. The variables are restored last, just before
        // Root and the script inside it are deleted.
        Service.Stop();
        StopWorkers();
        for (var i = 0; i < Settings.Length; i++) Environment.SetEnvironmentVariable(Settings[i], _saved[i]);
        Directory.Delete(Root, true);
    }

    /// <summary>The client calls localhost:18100; this sends its requests to the test's port.</summary>
    private sealed class PortHandler(int port) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only the port changes. Scheme, host, path and query stay as the client built them.
            request.RequestUri = new UriBuilder(request.RequestUri!) { Port = port }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }

    private sealed class Privilege(bool elevated) : IAdministrativePrivilege
    {
        public bool IsElevated => elevated;
    }

    /// <summary>An agent that finds the given applications.</summary>
    public sealed class Apps(params App[] apps) : IAgentLocalApiClient
    {
        /// <summary>
        /// Only discovery answers and every other call throws, so this client suits list and
        /// discover alone.
        /// </summary>
        public Task<IReadOnlyList<App>> DiscoverAppsAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<App>>(apps);
        public Task<ProcessDetails.Detail> GetAppDetailsAsync(int processId, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<ApplicationManagementResult> RegisterAppAsync(int processId, string apiKey, bool allowSharedPool, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<ApplicationManagementResult> UnregisterAppAsync(int processId, bool recycle, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<ApplicationManagementResult> EnableProfilingAsync(int processId, bool recycle, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<ApplicationManagementResult> DisableProfilingAsync(int processId, bool recycle, CancellationToken cancellationToken) => throw new NotSupportedException();
    }

    private sealed class KeyInput(string apiKey) : IApiKeyInput
    {
        /// <summary>
        /// With no key supplied, reading throws. A command that asks for a key when the test gave
        /// none therefore fails instead of waiting for input.
        /// </summary>
        public Task<string> ReadAsync(CancellationToken cancellationToken) =>
            apiKey is null ? throw new InvalidOperationException("The key was read.") : Task.FromResult(apiKey);
    }
}

[Collection(nameof(AppAgent))]
public class AppCommandsTests
{
    /// <summary>
    /// A new random key is made on each run: 32 bytes, which is 44 Base64 characters. Finding it in
    /// any output means it was printed in clear.
    /// </summary>
    private static readonly string ApiKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    private readonly AppAgent agent;

    public AppCommandsTests(AppAgent agent)
    {
        this.agent = agent;
        // The fixture is shared, so workers left by an earlier test are killed first. Worker and
        // discovery then see only this test's processes.
        agent.StopWorkers();
    }

    [Fact]
    public async Task ListAndDiscoverShowTheDetectedApplications()
    {
        var worker = agent.StartWorker();
        // Every entry must be marked web, the site must appear under the worker's process id, and
        // the non-web test process must be left out.
        var web = JsonDocument.Parse((await agent.Run(["app", "discover", "--web-only", "--json"])).Output).RootElement.EnumerateArray().ToList();
        Assert.All(web, app => Assert.True(app.GetProperty("isWeb").GetBoolean()));
        var site = Assert.Single(web, app => app.GetProperty("name").GetString() == "IIS: AppCommandsSite");
        Assert.Equal(worker, site.GetProperty("id").GetInt32());
        Assert.DoesNotContain(web, app => app.GetProperty("id").GetInt32() == Environment.ProcessId);

        var table = await agent.Run(["app", "list"]);
        Assert.Equal(0, table.ExitCode);
        Assert.Contains("IIS: AppCommandsSite", table.Output);
        // Without --web-only the table also lists this test process, with its id between spaces in
        // a table cell.
        Assert.Contains($" {Environment.ProcessId} ", table.Output);

        // Another machine's processes may be web applications, so "nothing matches" is an agent
        // that finds only this non-web process.
        var self = new App { Id = Environment.ProcessId, Name = "self" };
        var none = await agent.Run(["app", "list", "--web-only", "--json"], client: new AppAgent.Apps(self));
        Assert.Equal((0, "[]"), (none.ExitCode, none.Output.Trim()));
    }

    [Fact]
    public async Task DetailsShowAProcessAndRedactItsApiKey()
    {
        var json = await agent.Run(["app", "details", "-p", Environment.ProcessId.ToString(), "--json"]);
        var detail = JsonDocument.Parse(json.Output).RootElement;
        Assert.Equal(Environment.ProcessId, detail.GetProperty("processId").GetInt32());
        // The test process runs on .NET, so its reported runtime version starts with ".NET".
        Assert.StartsWith(".NET", detail.GetProperty("dotNetVersion").GetString());

        var panels = await agent.Run(["app", "details", "--process-id", Environment.ProcessId.ToString()]);
        Assert.Equal(0, panels.ExitCode);
        Assert.Contains("Process Info", panels.Output);

        // The worker starts with the random key. The JSON must show the variable as [REDACTED] and
        // must not contain the key anywhere.
        var worker = await agent.Run(["app", "details", "-p", agent.StartWorker(ApiKey).ToString(), "--json"]);
        Assert.Contains("\"PROTON_API_KEY\": \"[REDACTED]\"", worker.Output);
        Assert.DoesNotContain(ApiKey, worker.Output);

        // No process has id int.MaxValue, and the CLI reports that with exit code 11.
        Assert.Equal(11, (await agent.Run(["app", "details", "-p", int.MaxValue.ToString()])).ExitCode);
    }

    [Fact]
    public async Task RegisterDisableEnableAndUnregisterChangeThePoolsVariables()
    {
        var first = agent.StartWorker();
        var registered = await agent.Run(["app", "register", "-p", first.ToString(), "--json"], ApiKey);
        Assert.Equal(0, registered.ExitCode);
        Assert.DoesNotContain(ApiKey, registered.Output);
        // Registering writes the key and sets COR_ENABLE_PROFILING to "1" in the pool's
        // environment.
        Assert.Equal((ApiKey, "1"), (agent.PoolVariables()["PROTON_API_KEY"], agent.PoolVariables()["COR_ENABLE_PROFILING"]));
        var worker = agent.Worker;
        // The pool's single worker is no longer the one started above, so register replaced it.
        Assert.NotEqual(first, worker);

        // With --recycle false the same worker survives, so the later calls can keep using its id.
        // The final Worker check confirms it lasted through all three calls.
        Assert.Equal(0, (await agent.Run(["app", "disable", "-p", worker.ToString(), "--recycle", "false"])).ExitCode);
        Assert.Equal("0", agent.PoolVariables()["COR_ENABLE_PROFILING"]);
        Assert.Equal(0, (await agent.Run(["app", "enable", "-p", worker.ToString(), "--recycle", "false"])).ExitCode);
        Assert.Equal("1", agent.PoolVariables()["COR_ENABLE_PROFILING"]);
        Assert.Equal(0, (await agent.Run(["app", "unregister", "-p", worker.ToString(), "--recycle", "false"])).ExitCode);
        // Unregister removes every variable register added and leaves the element empty.
        Assert.Empty(agent.PoolVariables());
        Assert.Equal(worker, agent.Worker);

        // The test process belongs to no pool, so unregistering it fails with 11.
        Assert.Equal(11, (await agent.Run(["app", "unregister", "-p", Environment.ProcessId.ToString()])).ExitCode);
    }

    [Fact]
    public async Task RegisterRefusesAnInvalidKeyOrAnUnelevatedUserBeforeCallingTheAgent()
    {
        // This client aims at a free port where nothing listens, and a call reaching it would exit
        // 10. Getting 12 shows the key was rejected before any call.
        var stopped = AppAgent.Client(AppAgent.FreePort());
        Assert.Equal(12, (await agent.Run(["app", "register", "-p", "1"], "not a key", client: stopped)).ExitCode);
        // No key is supplied, so KeyInput would throw if asked. Exit 14 shows elevation is checked
        // before the key is read.
        Assert.Equal(14, (await agent.Run(["app", "register", "-p", "1"], elevated: false)).ExitCode);

        // Spectre's own failure code: a missing or zero process id is refused before any call.
        Assert.Equal(-1, (await agent.Run(["app", "details"])).ExitCode);
        Assert.Equal(-1, (await agent.Run(["app", "enable", "-p", "0"])).ExitCode);
    }

    [Fact]
    public async Task CommandsExitTenWhenTheAgentIsStopped()
    {
        var stopped = AppAgent.Client(AppAgent.FreePort());
        var details = await agent.Run(["app", "details", "-p", "1", "--json"], client: stopped);
        Assert.Equal(10, details.ExitCode);
        // Even when the agent fails, JSON mode prints the error as JSON with a code field.
        Assert.Equal("AgentUnavailable", JsonDocument.Parse(details.Output).RootElement.GetProperty("code").GetString());

        // The program's own client, with no agent ever started under this settings folder.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, ArgumentList = { typeof(Program).Assembly.Location, "app", "list", "--json" } };
        info.Environment["Elrolix_SettingsDirectoryPath"] = Path.Combine(agent.Root, "no-agent");
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(10, process.ExitCode);
        Assert.Contains("AgentUnavailable", output);
    }

    [Fact]
    public async Task TheApiRefusesRequestsWithoutTheTokenAndAnswersStatusWithIt()
    {
        using var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{agent.Port}/") };
        // Requests without the header are refused, and so are requests carrying a random value in
        // it.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("status")).StatusCode);
        http.DefaultRequestHeaders.Add(LocalManagementAuthorization.HeaderName, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("apps")).StatusCode);

        http.DefaultRequestHeaders.Remove(LocalManagementAuthorization.HeaderName);
        // The valid credential comes from the same settings folder the service was started with.
        http.DefaultRequestHeaders.Add(LocalManagementAuthorization.HeaderName, new LocalManagementAuthorization(Path.Combine(agent.Root, "settings")).GetCredential());
        var status = JsonDocument.Parse(await http.GetStringAsync("status")).RootElement;
        // The service runs inside the test process, so status reports this process's id.
        Assert.Equal((Environment.ProcessId, "Running"), (status.GetProperty("processId").GetInt32(), status.GetProperty("status").GetString()));
        Assert.False(string.IsNullOrEmpty(status.GetProperty("version").GetString()));
    }
}
