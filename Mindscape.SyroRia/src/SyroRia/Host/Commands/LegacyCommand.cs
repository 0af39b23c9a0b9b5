/*
 * Handles retired rgc invocations by printing a bold orange notice that directs users to the help
 * output instead.
 */
using Spectre.Console;
using Spectre.Console.Cli;

namespace SyroRia.Host.Commands;

public class LegacyCommand : Command
{
    public override int Execute(CommandContext context)
    {
        AnsiConsole.MarkupLine(
            "[bold orange3]The old rgc commands are no longer available, please use the new commands by invoking `-h` or `--help`.[/]");
        // Returns zero, so the process reports success.
        return 0;
    }
}
