/*
 * Reads the API key from one line of redirected input, or else from an interactive prompt that
 * masks what is typed.
 */
using Spectre.Console;

namespace SyroRia.Host.Management;

public sealed class ConsoleApiKeyInput : IApiKeyInput
{
    public async Task<string> ReadAsync(CancellationToken cancellationToken)
    {
        if (Console.IsInputRedirected)
        {
            return await Console.In.ReadLineAsync(cancellationToken);
        }

        return AnsiConsole.Prompt(
            new TextPrompt<string>("[grey]Elrolix API key:[/]")
                .Secret());
    }
}
