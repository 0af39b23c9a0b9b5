/*
 * Checks process inspection against real processes. The first test starts a `sleep` child with a
 * chosen working directory and environment, then reads them back through `ProcessDetails`. The
 * second scans with the test's own process id and checks the runtime that discovery and
 * `ProcessDetails` report for it.
 */
using System.Diagnostics;
using Xunit;
using Elrolix.ConfigurationUtil.ProcessDetection;

namespace ConfigurationUtil.Tests;

public class ProcessDetailsTests
{
    [Fact]
    public void Details_read_another_process_from_proc_with_its_profiler_variables_and_warnings()
    {
        // A fresh temporary directory can only match if the working directory is really read from
        // the child, not taken from this process.
        var workingDirectory = Directory.CreateTempSubdirectory().FullName;
        var start = new ProcessStartInfo("sleep", "30") { WorkingDirectory = workingDirectory };
        // The profiler variable should be reported with its value and also draw a warning, while
        // the unrelated variable shows that other variables are left out of the result.
        start.Environment["CORECLR_ENABLE_PROFILING"] = "0";
        start.Environment["UNRELATED_SETTING"] = "x";
        using var process = Process.Start(start)!;
        try
        {
            // `GetProcessDetail` may return null; the `!` turns that case into a failure at the
            // first property access.
            var detail = new ProcessDetails().GetProcessDetail(process.Id)!;

            Assert.Equal(workingDirectory, detail.WorkingDirectory);
            var variables = detail.EnvironmentVariables["Process"];
            Assert.Equal("0", variables["CORECLR_ENABLE_PROFILING"]);
            Assert.False(variables.ContainsKey("UNRELATED_SETTING"));
            Assert.Contains(detail.EnvironmentVariableWarnings, warning => warning.StartsWith("CORECLR_ENABLE_PROFILING is '0'"));
            Assert.False(detail.IsIIS);
        }
        finally
        {
            // Killing in `finally` keeps the 30-second child from outliving a failed assertion.
            process.Kill();
        }
    }

    [Fact]
    public void Discovery_lists_this_dotnet_process_with_its_runtime()
    {
        // `Assert.Single` also proves that scanning with this process id yields exactly one
        // application.
        var app = Assert.Single(new ProcessDetection().ScanAllProcesses(Environment.ProcessId));

        Assert.StartsWith(".NET", app.DotNetVersion);
        Assert.Equal(".NET Core", new ProcessDetails().GetProcessDetail(Environment.ProcessId)!.Framework);
    }
}
