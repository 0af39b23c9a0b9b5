using Spectre.Console.Cli;
using SyroRia.Host.Commands;

namespace SyroRia;

public static class Program
{
    public static int Main(string[] args)
    {
        var app = new CommandApp<LegacyCommand>();
        app.Configure(config =>
        {
            config.SetApplicationName("SyroRia");
        });
        return app.Run(args);
    }
}
