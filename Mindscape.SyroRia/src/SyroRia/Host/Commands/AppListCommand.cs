/*
 * Asks the local agent for every discovered app, optionally keeps only web apps, sorts them, and
 * prints a JSON array or a coloured table. When the agent is unavailable, it reports the failure
 * through CliFailureOutput and calls nothing else.
 */
using Elrolix.ConfigurationUtil.ProcessDetection;
using SyroRia.Host.Management;
using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;
using JsonSerialiser = System.Text.Json.JsonSerializer;

namespace SyroRia.Host.Commands;

public class AppListCommand : AsyncCommand<AppListCommand.ListOptions>
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase, WriteIndented = true };
    private readonly IAgentLocalApiClient client;

    public AppListCommand(IAgentLocalApiClient client) { this.client = client; }

    public override async Task<int> ExecuteAsync(CommandContext context, ListOptions settings)
    {
        IReadOnlyList<App> apps;
        try { apps = await client.DiscoverAppsAsync(CancellationToken.None); }
        catch (AgentUnavailableException)
        {
            return CliFailureOutput.Write(
                settings.Json,
                AgentCliExitCode.AgentUnavailable,
                "AgentUnavailable",
                "The SyroRia is unavailable. Check that its service is running.");
        }
        // With WebOnly false every app passes the filter. Ordering by Id first and then by name,
        // ignoring case, makes ties repeatable: two apps with Id 4 named "b" and "A" list "A"
        // first.
        var appArray = apps
            .Where(app => !settings.WebOnly || app.IsWeb)
            .OrderBy(app => app.Id)
            .ThenBy(app => app.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (settings.Json)
        {
            // An empty result still prints "[]" in JSON mode, so scripts always get an array. JSON
            // goes to the console's writer as it is: AnsiConsole.WriteLine folds lines at the
            // console width (80 when redirected), also inside JSON strings.
            AnsiConsole.Profile.Out.Writer.WriteLine(JsonSerialiser.Serialize(appArray, JsonOptions));
            return 0;
        }

        // This check is reached only in text mode, because the JSON branch has already returned.
        if (appArray.Length == 0)
        {
            AnsiConsole.MarkupLine("[yellow]No matching .NET applications were detected.[/]");
            return 0;
        }

        var outputTable = new Table().BorderColor(Color.Gold1);
        outputTable.AddColumn("PID");
        outputTable.AddColumn("Application");
        outputTable.AddColumn(".NET");
        outputTable.AddColumn("Deployment");
        outputTable.AddColumn("Web");
        outputTable.AddColumn("Profiled");

        foreach (var app in appArray)
        {
            // Web apps that are profiled show in deepskyblue1, web apps that are not profiled in
            // lightgreen, and every non-web app in grey42. The property pattern is also false for
            // a null entry.
            string colour = app is { IsWeb: true } ? (app.IsProfiled ? "deepskyblue1" : "lightgreen") : "grey42";

            // Name and version strings are escaped. The Id and the two bools are not strings; the
            // bools print as True or False.
            outputTable.AddRow(
                $"[{colour}]{app.Id}[/]",
                $"[{colour}]{Markup.Escape(app.Name)}[/]",
                $"[{colour}]{Markup.Escape(app.DotNetVersion)}[/]",
                $"[{colour}]{Markup.Escape(app.FrameworkType)}[/]",
                $"[{colour}]{app.IsWeb}[/]",
                $"[{colour}]{app.IsProfiled}[/]");
        }

        AnsiConsole.Write(outputTable);

        // This hint prints only after a table with at least one row.
        AnsiConsole.MarkupLine("[grey]Use `SyroRia app details --process-id <PID>` for details.[/]");
        return 0;
    }

    /// <summary>
    /// Both flags default to false, which gives every app in table form.
    /// </summary>
    public class ListOptions : CommandSettings
    {
        [CommandOption("--web-only")] [Description("Show only detected web applications.")] [DefaultValue(false)]
        public bool WebOnly { get; set; }

        [CommandOption("--json")] [Description("Write stable machine-readable JSON.")] [DefaultValue(false)]
        public bool Json { get; set; }
    }
}
