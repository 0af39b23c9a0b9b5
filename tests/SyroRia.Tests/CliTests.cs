/*
 * Runs the built program as a child process through dotnet with colors off. It checks the help
 * text and the notice printed for an old-style option.
 */
using System.Diagnostics;
using Xunit;

namespace SyroRia.Tests;

public class CliTests
{
    internal static (int ExitCode, string Output) RunAgent(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(typeof(SyroRia.Program).Assembly.Location);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // NO_COLOR keeps color escape codes out of the captured text.
        info.Environment["NO_COLOR"] = "1";
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void HelpListsOptionsAndAnOldStyleOptionPrintsTheLegacyNotice()
    {
        var help = RunAgent("--help");
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("USAGE", help.Output);

        var legacy = RunAgent("-install");
        Assert.Equal(0, legacy.ExitCode);
        // Console wrapping can split the notice across lines, so line breaks and doubled spaces
        // are collapsed before matching.
        Assert.Contains("old rgc commands are no longer available", legacy.Output.Replace("\n", " ").Replace("  ", " "));
    }
}
