using System.Diagnostics;
using System.Xml.Linq;
using Elrolix.ConfigurationUtil.IIS;
using Xunit;

namespace ConfigurationUtil.Tests;

/// <summary>
/// Runs against the Microsoft.Web.Administration stand-in: an applicationHost.config file and a
/// running process named w3wp with "-ap Shop".
/// </summary>
public sealed class IISApplicationManagerTests : IDisposable
{
    /// <summary>
    /// Twenty-four base64 characters make 16 bytes, so this key passes validation.
    /// </summary>
    private const string ApiKey = "c2FwnoJ9FAwlnS5cMcL6XMS=";
    /// <summary>
    /// A folder of the test's own holds the config, the placeholder DLLs and the w3wp script.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly string _configPath;
    private readonly Process _worker;

    public IISApplicationManagerTests()
    {
        _configPath = Path.Combine(_folder, "applicationHost.config");
        // The Shop pool starts with one user variable, which every test expects to survive. The
        // site maps its root application to that pool for the details test.
        File.WriteAllText(_configPath, """
            <configuration><system.applicationHost>
              <applicationPools>
                <add name="Shop" managedRuntimeVersion=""><environmentVariables><add name="USER_SETTING" value="kept" /></environmentVariables></add>
              </applicationPools>
              <sites><site name="Shop site" id="1"><application path="/" applicationPool="Shop"><virtualDirectory path="/" physicalPath="/tmp" /></application></site></sites>
            </system.applicationHost></configuration>
            """);
        Environment.SetEnvironmentVariable("Elrolix_IISConfigPath", _configPath);
        // The profiler locator searches %ProgramW6432%\Elrolix\...
        Environment.SetEnvironmentVariable("ProgramW6432", _folder);
        // Empty files are enough for the locator to find a profiler and a startup hook.
        foreach (var file in new[] { "Elrolix/ElrolixProfiler/latest/x64/ElrolixProfiler.dll", "Elrolix/SyroRia/Agent3/Elrolix.Apm.StartupHook.dll" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_folder, file))!);
            File.WriteAllText(Path.Combine(_folder, file), string.Empty);
        }

        var w3wp = Path.Combine(_folder, "w3wp");
        // The script sleeps for 60 seconds, long enough to outlive a test, and is killed in
        // Dispose.
        File.WriteAllText(w3wp, "#!/bin/sh\nsleep 60\n");
        File.SetUnixFileMode(w3wp, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The process name comes from the script's file name, and "-ap Shop" names its pool.
        _worker = Process.Start(w3wp, ["-ap", "Shop"]);
        // Looked up by its command line, which reads "-ap" once the shell has started the script.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // Waits at most 10 seconds. If the arguments never appear, the test goes on and its
        // lookups fail.
        while (!File.ReadAllText($"/proc/{_worker.Id}/cmdline").Contains("-ap") && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Single means the config must keep exactly one environmentVariables element.
    /// </summary>
    private Dictionary<string, string> PoolVariables() =>
        XDocument.Load(_configPath).Descendants("environmentVariables").Single().Elements("add")
            .ToDictionary(e => (string)e.Attribute("name")!, e => (string)e.Attribute("value")!);

    [Fact]
    public void Register_disable_enable_and_unregister_change_the_pool_variables()
    {
        var manager = new IISApplicationManager();

        // The worker is found by its process id, then its pool by the "-ap" argument.
        Assert.True(manager.Register(_worker.Id, ApiKey, false, false).Success);
        // Registering sets the .NET Core profiling switch and stores the API key on the pool.
        Assert.Equal("1", PoolVariables()["CORECLR_ENABLE_PROFILING"]);
        Assert.Equal(ApiKey, PoolVariables()["PROTON_API_KEY"]);

        // Disabling keeps the variable and sets it to "0".
        Assert.True(manager.DisableProfiling(_worker.Id, false).Success);
        Assert.Equal("0", PoolVariables()["CORECLR_ENABLE_PROFILING"]);
        Assert.True(manager.EnableProfiling(_worker.Id, false).Success);
        Assert.Equal("1", PoolVariables()["CORECLR_ENABLE_PROFILING"]);

        // Unregistering removes every variable it added and leaves USER_SETTING.
        Assert.True(manager.Unregister(_worker.Id, false).Success);
        Assert.Equal(["USER_SETTING"], PoolVariables().Keys);
    }

    [Fact]
    public void Refusals_leave_the_pool_unchanged()
    {
        var manager = new IISApplicationManager();

        // A key that fails validation is refused.
        Assert.False(manager.Register(_worker.Id, "not a key", false, false).Success);
        // EnableProfiling on a pool that was never registered is refused, and the file is left as
        // it was.
        Assert.False(manager.EnableProfiling(_worker.Id, false).Success);
        Assert.Equal(["USER_SETTING"], PoolVariables().Keys);
    }

    [Fact]
    public void Details_of_a_worker_show_its_site_pool_and_pool_variables()
    {
        // Registers first so the details below include the pool's API key.
        new IISApplicationManager().Register(_worker.Id, ApiKey, false, false);

        var detail = new Elrolix.ConfigurationUtil.ProcessDetection.ProcessDetails().GetProcessDetail(_worker.Id)!;

        Assert.True(detail.IsIIS);
        Assert.Equal("Shop site", detail.IISName);
        // An empty managedRuntimeVersion is reported as "No managed code".
        Assert.Equal("No managed code", detail.ManagedRuntimeVersion);
        // The identity is derived from the pool name.
        Assert.Equal(@"IIS APPPOOL\Shop", detail.AppPoolIdentity);
        // The stored key is redacted in the details instead of shown.
        Assert.Equal("[REDACTED]", detail.EnvironmentVariables["Application pool Shop"]["PROTON_API_KEY"]);
    }

    public void Dispose()
    {
        // Kill(true) ends the whole tree: the shell and the sleep it started.
        _worker.Kill(true);
        _worker.Dispose();
    }
}
