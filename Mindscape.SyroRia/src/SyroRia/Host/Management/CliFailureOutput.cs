using Spectre.Console;

namespace SyroRia.Host.Management;

/// <summary>
/// Writes a failure as JSON or as red text and returns its exit code.
/// </summary>
public static class CliFailureOutput
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static int Write(bool json, AgentCliExitCode exitCode, string code, string message)
    {
        if (json)
            AnsiConsole.Profile.Out.Writer.WriteLine(System.Text.Json.JsonSerializer.Serialize(new { success = false, code, message }, JsonOptions));
        else
            AnsiConsole.MarkupLine($"[bold red]{Markup.Escape(message)}[/]");
        return (int)exitCode;
    }
}
