/*
 * Fetches details for one process ID from the local agent client and prints them either as
 * indented camel-case JSON or as a two-column Spectre layout. An unavailable agent and a null
 * detail are reported through CliFailureOutput with separate exit codes, so a script can tell
 * "agent down" from "no such process". In text mode the left column stacks the process, IIS and
 * profiler panels, and the right column shows environment variables grouped by location, followed
 * by any warnings in red. Every string taken from the detail passes through Escape before it is
 * placed into markup.
 */
using Elrolix.ConfigurationUtil.ProcessDetection;
using SyroRia.Host.Management;
using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;
using JsonSerialiser = System.Text.Json.JsonSerializer;
using Rows = Spectre.Console.Rows;

namespace SyroRia.Host.Commands;

public class AppDetailsCommand : AsyncCommand<AppDetailsCommand.Options>
{
    /// <summary>
    /// Shared by every run: camel-case property names and indented output.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =  new() { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase, WriteIndented = true };
    private readonly IAgentLocalApiClient client;

    public AppDetailsCommand(IAgentLocalApiClient client) { this.client = client; }

    public override async Task<int> ExecuteAsync(CommandContext context, Options settings)
    {
        ProcessDetails.Detail? detail;
        try
        {
            // CancellationToken.None means this request cannot be cancelled from the command.
            detail = await client.GetAppDetailsAsync(settings.ProcessId, CancellationToken.None);
        }
        catch (AgentUnavailableException)
        {
            return CliFailureOutput.Write(
                settings.Json,
                AgentCliExitCode.AgentUnavailable,
                "AgentUnavailable",
                "The SyroRia is unavailable. Check that its service is running.");
        }
        // A null reply means the agent answered but matched no process, which is a different case
        // from the unavailable agent above.
        if (detail is null)
        {
            return CliFailureOutput.Write(
                settings.Json,
                AgentCliExitCode.TargetNotFound,
                "TargetNotFound",
                "The requested process was not found.");
        }

        if (settings.Json)
        {
            // The JSON is written straight to the console's writer rather than rendered, as in
            // AppListCommand, and the command exits with 0.
            AnsiConsole.Profile.Out.Writer.WriteLine(JsonSerialiser.Serialize(CreateJsonOutput(detail), JsonOptions));
            return 0;
        }

        // ProcessId is an int and needs no escaping. Every string field goes through Escape, so
        // square brackets in names or paths cannot be read as style tags.
        var processPanel = new Panel(new Markup(
                $"[bold grey]Process ID:[/] {detail.ProcessId}\r\n" +
                $"[bold grey]Process:[/] {Escape(detail.ProcessName)}\r\n" +
                $"[bold grey]Working Directory:[/] {Escape(detail.WorkingDirectory)}\r\n" +
                $"[bold grey].NET Version:[/] {Escape(detail.DotNetVersion)}\r\n" +
                $"[bold grey].NET Type:[/] {Escape(detail.Framework)}\r\n" +
                $"[bold grey]Runtime:[/] {Escape(detail.FrameworkType)}\r\n" +
                $"[bold grey]Web Application:[/] {(detail.IsWeb ? "[lightgreen]Yes[/]" : "[red]No[/]")}"))
            .Expand().Header("Process Info").BorderColor(Color.Gold1);

        // The IIS fields are filled only when IsIIS is true. For ManagedRuntimeVersion, when
        // Framework is ".NET Core" and the pool reports ".NET 4.x", ".NET 2.0" or "No managed
        // code", the value is wrapped as, for example, "[conflict: .NET 4.x]". Escape runs after
        // the switch, so those brackets show literally. Any other value is shown unchanged.
        var iisPanelContent = detail.IsIIS
            ? new Markup(
                $"[bold grey]Application Name:[/] {Escape(detail.IISName)}\r\n" +
                $"[bold grey]App Pool:[/] {Escape(detail.AppPoolName)}\r\n" +
                $"[bold grey]Identity:[/] {Escape(detail.AppPoolIdentity)}\r\n" +
                $"[bold grey]Identity Type:[/] {Escape(detail.AppPoolIdentityType)}\r\n" +
                $"[bold grey]32bit Mode:[/] {(detail.Is32Bit ? "Enabled" : "Disabled")}\r\n" +
                $"[bold grey]Managed Runtime Version:[/] {Escape(detail.ManagedRuntimeVersion switch
                {
                    ".NET 4.x" when detail.Framework == ".NET Core" => "[conflict: .NET 4.x]",
                    ".NET 2.0" when detail.Framework == ".NET Core" => "[conflict: .NET 2.0]",
                    "No managed code" when detail.Framework == ".NET Core" => "[conflict: No managed code]",
                    _ => detail.ManagedRuntimeVersion,
                })}")
            : new Markup("[gray italic]Not applicable[/]");

        var iisPanel = new Panel(iisPanelContent).Expand().Header("IIS Info").BorderColor(Color.Gold1);

        var profilerPanel = new Panel(new Markup(
            $"[bold grey]Profiling:[/] {(detail.IsProfiled ? "[lightgreen]Profiler Attached[/]" : "[red3]Disabled[/]")}\r\n" +
            $"[bold grey]Profiler:[/] {Escape(detail.ProfilerLocation)}"))
            .Expand().Header("Profiler Info").BorderColor(Color.Gold1);

        // The tree has one node per location key, with a child node for each variable in that
        // location.
        var envTree = new Tree("Locations");
        foreach (var (location, envDict) in detail.EnvironmentVariables)
        {
            var locationNode = envTree.AddNode($"[blue]{Escape(location)}[/]");
            foreach (var (key, val) in envDict)
            {
                // This colour applies to the key text. It turns red when the prefix belongs to the
                // other runtime: COR_ on ".NET Core", CORECLR_ on ".NET Framework".
                var valueColour = "grey";
                if (key.StartsWith("COR_", StringComparison.Ordinal) && detail.Framework == ".NET Core") valueColour = "red";
                else if (key.StartsWith("CORECLR_", StringComparison.Ordinal) && detail.Framework == ".NET Framework") valueColour = "red";
                var safeKey = Escape(key);
                var safeValue = Escape(val);

                // The value is red when a *_PROFILER variable is not the fixed GUID, or a
                // *_ENABLE_PROFILING variable is not "1" (for example CORECLR_ENABLE_PROFILING=0).
                // This test comes first, so a mismatching value stays red even if it equals
                // ProfilerLocation. Otherwise the value is green when it matches ProfilerLocation
                // ignoring case, and plain in all other cases.
                if ((key.EndsWith("_PROFILER", StringComparison.Ordinal) && val != "{e2338988-38cc-48cd-a6b6-b441c31f34f1}") ||
                    (key.EndsWith("_ENABLE_PROFILING", StringComparison.Ordinal) && val != "1"))
                {
                    locationNode.AddNode(new Markup($"[{valueColour}]{safeKey}:[/] [red]{safeValue}[/]"));
                }
                else if (val.Equals(detail.ProfilerLocation, StringComparison.OrdinalIgnoreCase))
                {
                    locationNode.AddNode(new Markup($"[{valueColour}]{safeKey}:[/] [lightgreen]{safeValue}[/]"));
                }
                else
                {
                    locationNode.AddNode(new Markup($"[{valueColour}]{safeKey}:[/] {safeValue}"));
                }
            }
        }

        // Each warning is a red line. An empty warnings list gives empty markup under the tree.
        var warningsContent = new Markup(string.Join(Environment.NewLine,
            detail.EnvironmentVariableWarnings.Select(warning =>
                $"[red]{Escape(warning)}[/]")));

        var envPanel = new Panel(new Rows(envTree, warningsContent))
            .Expand().Header("Environment Variables").BorderColor(Color.Gold1);

        // A borderless table with hidden headers serves only as a layout grid; the column names
        // "A" and "B" are never displayed.
        var grid = new Table().AddColumn("A").AddColumn("B").HideHeaders().Border(TableBorder.None);
        grid.AddRow(new Rows(processPanel, iisPanel, profilerPanel), envPanel);

        AnsiConsole.Write(grid);

        return 0;
    }

    /// <summary>
    /// A null value becomes an empty string, so a missing field prints blank instead of failing
    /// inside Markup.Escape.
    /// </summary>
    private static string Escape(string value)
    {
        return Markup.Escape(value ?? string.Empty);
    }

    /// <summary>
    /// The JSON keys are listed here explicitly, so the output follows this list rather than
    /// Detail's own members. It includes appPoolId, which the text view does not show.
    /// </summary>
    private static object CreateJsonOutput(ProcessDetails.Detail detail)
    {
        return new
        {
            processId = detail.ProcessId,
            processName = detail.ProcessName,
            workingDirectory = detail.WorkingDirectory,
            isIIS = detail.IsIIS,
            iisName = detail.IISName,
            appPoolName = detail.AppPoolName,
            appPoolId = detail.AppPoolId,
            appPoolIdentity = detail.AppPoolIdentity,
            appPoolIdentityType = detail.AppPoolIdentityType,
            dotNetVersion = detail.DotNetVersion,
            isProfiled = detail.IsProfiled,
            frameworkType = detail.FrameworkType,
            isWeb = detail.IsWeb,
            environmentVariables = detail.EnvironmentVariables,
            profilerLocation = detail.ProfilerLocation,
            framework = detail.Framework,
            is32Bit = detail.Is32Bit,
            managedRuntimeVersion = detail.ManagedRuntimeVersion,
            environmentVariableWarnings = detail.EnvironmentVariableWarnings,
        };
    }

    /// <summary>
    /// Takes -p/--process-id for the target, and --json, which defaults to false.
    /// </summary>
    public class Options : CommandSettings
    {
        [CommandOption("-p|--process-id")] [Description("The process ID of the application to inspect.")] [System.ComponentModel.DataAnnotations.Required]
        public int ProcessId { get; set; }

        [CommandOption("--json")] [Description("Write stable machine-readable JSON.")] [DefaultValue(false)]
        public bool Json { get; set; }

        public override ValidationResult Validate() => SettingsValidation.Validate(this);
    }
}
