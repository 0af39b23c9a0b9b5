using Spectre.Console.Cli;
using SyroRia.Host.Commands;
using SyroRia.Host.Management;

namespace SyroRia;

public static class Program
{
    public static int Main(string[] args)
    {
        var app = CreateCommandApp(new AgentLocalApiClient(), new AdministrativePrivilege(), new ConsoleApiKeyInput());
        return app.Run(args);
    }

    /// <summary>
    /// The command line; the app commands reach the agent, the account and the user's key through
    /// the three given services.
    /// </summary>
    public static CommandApp<LegacyCommand> CreateCommandApp(IAgentLocalApiClient client, IAdministrativePrivilege privilege, IApiKeyInput apiKeyInput)
    {
        var app = new CommandApp<LegacyCommand>();
        app.Configure(config =>
        {
            config.SetApplicationName("SyroRia");
            config.Settings.Registrar.RegisterInstance(client);
            config.Settings.Registrar.RegisterInstance(privilege);
            config.Settings.Registrar.RegisterInstance(apiKeyInput);
            config.AddBranch("app", branch =>
            {
                branch.SetDescription("Find the .NET applications on this machine and manage their profiling through the running agent.");
                branch.AddCommand<AppListCommand>("list").WithDescription("List the detected .NET applications.");
                branch.AddCommand<AppDiscoverCommand>("discover").WithDescription("Same as list.");
                branch.AddCommand<AppDetailsCommand>("details").WithDescription("Show the runtime, IIS and profiler details of one process.");
                branch.AddCommand<AppRegisterCommand>("register").WithDescription("Register the profiler for an IIS worker process's application pool; the API key is read from the input.");
                branch.AddCommand<AppUnregisterCommand>("unregister").WithDescription("Remove the profiler from an IIS worker process's application pool.");
                branch.AddCommand<AppEnableCommand>("enable").WithDescription("Turn profiling on for a registered application pool.");
                branch.AddCommand<AppDisableCommand>("disable").WithDescription("Turn profiling off for a registered application pool, keeping its registration.");
            });
        });
        return app;
    }
}
