/*
 * Reloads the agent settings store in the background, every three minutes by default, until the
 * host stops the service. The public constructor fixes the interval, while the internal one lets a
 * caller supply a different one. Each tick calls Reload once, so the first reload happens only
 * after one full interval has passed, not at startup.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Mindscape.SyroRia.Common.Providers;

namespace SyroRia.Host.Workers;

public sealed class ProcessConfigurationRefreshWorker : BackgroundService
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(3);

    private readonly IAgentSettingsStore agentSettingsStore;

    private readonly ILogger<ProcessConfigurationRefreshWorker> logger;

    private readonly TimeSpan refreshInterval;

    public ProcessConfigurationRefreshWorker(ILogger<ProcessConfigurationRefreshWorker> logger, IAgentSettingsStore agentSettingsStore) : this(logger, agentSettingsStore, RefreshInterval)
    {
    }

    internal ProcessConfigurationRefreshWorker(ILogger<ProcessConfigurationRefreshWorker> logger,
        IAgentSettingsStore agentSettingsStore, TimeSpan refreshInterval)
    {
        this.logger = logger;
        this.agentSettingsStore = agentSettingsStore;
        this.refreshInterval = refreshInterval;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Process Configuration Refresh Worker started");

        try
        {
            // A zero or negative interval makes the PeriodicTimer constructor throw. Missed ticks
            // are not queued, so a slow Reload delays the next reload instead of causing a burst
            // of them.
            using var timer = new PeriodicTimer(refreshInterval);
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                agentSettingsStore.Reload();
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            logger.LogInformation("Process Configuration Refresh Worker stopped");
        }
    }
}
