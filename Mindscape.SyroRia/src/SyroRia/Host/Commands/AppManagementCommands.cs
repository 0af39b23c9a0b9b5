/*
 * Holds the settings shared by the app-management commands and the code that reports their
 * results. ApplicationManagementCommandOutput prints an ApplicationManagementResult either as
 * camel-case JSON with enums as names, or as one coloured line. It then maps the result's Failure
 * to an exit code. Its helpers build the results for bad input, missing elevation and an
 * unavailable agent, so each command needs only a few lines.
 */
using Mindscape.SyroRia.Services.ApplicationManagement;
using SyroRia.Host.Management;
using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;

namespace SyroRia.Host.Commands;

public class AppManagementSettings : CommandSettings
{
    /// <summary>
    /// The Range attribute limits the process ID to 1 through int.MaxValue.
    /// </summary>
    [CommandOption("-p|--process-id <PID>")][Description("The running IIS worker-process ID to manage.")]
    [System.ComponentModel.DataAnnotations.Range(1, int.MaxValue)] public int ProcessId { get; set; }
    [CommandOption("--json")][Description("Write stable machine-readable JSON without secrets.")][DefaultValue(false)]
    public bool Json { get; set; }

    public override ValidationResult Validate() => SettingsValidation.Validate(this);
}

public sealed class AppProfilingCommandSettings : AppManagementSettings
{
    /// <summary>
    /// This option takes an explicit value. The initializer makes a new instance true even when no
    /// default is applied from the attribute.
    /// </summary>
    [CommandOption("--recycle <BOOL>")][Description("Recycle a running IIS application pool after a state change.")]
    [DefaultValue(true)] public bool Recycle { get; set; } = true;
}

internal static class ApplicationManagementCommandOutput
{
    /// <summary>
    /// JsonStringEnumConverter writes Failure by name, for example "AccessDenied" rather than a
    /// number.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    public static int Write(ApplicationManagementResult result, bool json)
    {
        if (json) AnsiConsole.Profile.Out.Writer.WriteLine(System.Text.Json.JsonSerializer.Serialize(result, JsonOptions));
        else
        {
            // The colour depends on Success, while the exit code below depends on Failure.
            var colour = result.Success ? "green" : "red";
            AnsiConsole.MarkupLine($"[{colour}]{Markup.Escape(result.Message)}[/]");
        }
        // Several failures share a code: InvalidApiKey and InvalidRequest both give 12, and
        // SharedPoolConsent and AmbiguousApplication both give 13. NotIisWorker gives 11,
        // AccessDenied 14 and RevisionConflict 21. Any failure not listed here gives 20.
        return result.Failure switch
        {
            ApplicationManagementFailure.None => 0,
            ApplicationManagementFailure.NotIisWorker => 11,
            ApplicationManagementFailure.InvalidApiKey => 12,
            ApplicationManagementFailure.SharedPoolConsent => 13,
            ApplicationManagementFailure.AmbiguousApplication => 13,
            ApplicationManagementFailure.AccessDenied => 14,
            ApplicationManagementFailure.RevisionConflict => 21,
            ApplicationManagementFailure.InvalidRequest => 12,
            _ => 20,
        };
    }

    /// <summary>
    /// Returns 12 directly, the same code Write maps InvalidRequest to, without going through
    /// Write. The JSON form has the same result shape that Write emits.
    /// </summary>
    public static int WriteInputFailure(bool json, string message)
    {
        var result = new ApplicationManagementResult(
            false,
            false,
            "register",
            0,
            null,
            message,
            ApplicationManagementFailure.InvalidRequest);
        if (json)
            AnsiConsole.Profile.Out.Writer.WriteLine(System.Text.Json.JsonSerializer.Serialize(result, JsonOptions));
        else
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(message)}[/]");
        return 12;
    }

    /// <summary>
    /// The JSON here is a small anonymous object with success, code and message, not an
    /// ApplicationManagementResult. The exit code is the AgentUnavailable enum value.
    /// </summary>
    public static int WriteUnavailable(bool json)
    {
        if (json)
            AnsiConsole.Profile.Out.Writer.WriteLine(System.Text.Json.JsonSerializer.Serialize(
                new { success = false,code="AgentUnavailable",message="The SyroRia is unavailable. Check that its service is running."},
                JsonOptions));
        else
            AnsiConsole.MarkupLine("[bold red]The SyroRia is unavailable. Check that its service is running.[/]");
        return (int)AgentCliExitCode.AgentUnavailable;
    }

    /// <summary>
    /// Goes through Write, so the output format is the same as other results and the exit code
    /// comes out as 14.
    /// </summary>
    public static int WriteAccessDenied(bool json)
    {
        var result = new ApplicationManagementResult(
            false,
            false,
            "authorization",
            0,
            null,
            "Administrator privileges are required for application configuration.",
            ApplicationManagementFailure.AccessDenied);
        return Write(result, json);
    }
}
