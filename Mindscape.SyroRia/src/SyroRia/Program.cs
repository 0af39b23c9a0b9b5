using System.Configuration;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Mindscape.SyroRia;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Configuration;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Services;
using Mindscape.SyroRia.Services.ApplicationManagement;
using Spectre.Console.Cli;
using SyroRia.Host.Commands;
using SyroRia.Host.Management;
using SyroRia.Host.Workers;

namespace SyroRia;

public static class Program
{
    public static int Main(string[] args)
    {
        // Without arguments the agent runs as the service; any argument goes to the command line.
        if (args.Length == 0)
        {
            RunAgent();
            return 0;
        }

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

    /// <summary>
    /// Runs the agent until Ctrl+C, SIGTERM or the service stop: the Windows service "SyroRia" on
    /// Windows, the console elsewhere.
    /// </summary>
    private static void RunAgent()
    {
        var configuration = ConfigurationFactory.GetAgentConfiguration(ConfigurationManager.AppSettings);
        IAgentLogger logger = configuration.RunAsService
            ? LoggingProvider.GetDefaultLogger(file => new FileAgentLogger(file, configuration.LogLevel, configuration.ElrolixClientApiKey), "SyroRia", configuration.MaxArchivedLogFiles)
            : new ConsoleAgentLogger(configuration.LogLevel, configuration.ElrolixClientApiKey);

        // The local management API of the app commands and the utility lives as long as the host.
        using var management = new LocalManagementService(configuration.SettingsDirectoryPath);
        try
        {
            management.Start();
        }
        catch (HttpListenerException ex)
        {
            // Another agent holds the port; this one still collects traces.
            logger.Log($"The local management API could not listen on {LocalManagementService.DefaultEndpoint}: {ex.Message}");
        }

        BuildAgentHost(configuration, logger).Run();
    }

    /// <summary>
    /// The agent's host: the worker host, in its Azure App Service form when running there, and
    /// the statistics refresh beside it on the same statistics. The logger follows the configured
    /// level.
    /// </summary>
    public static IHost BuildAgentHost(IAgentConfiguration configuration, IAgentLogger logger)
    {
        configuration.LogLevelChanged += (sender, e) => logger.LogLevel = configuration.LogLevel;

        var workerHost = AzureConfigurationHelper.InAzure ? new AzureWorkerHost(logger, configuration) : new WorkerHost(logger, configuration);

        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        builder.Services.AddWindowsService(options => options.ServiceName = "SyroRia");
        builder.Services.AddSingleton(configuration);
        builder.Services.AddSingleton(workerHost.Statistics);
        builder.Services.AddHostedService(_ => workerHost);
        builder.Services.AddHostedService<StatisticsRefreshWorker>();
        return builder.Build();
    }
}
