/*
 * Refreshes the agent statistics on a timer, every three seconds by default, but only while the
 * configuration has the AutoStatsRefresh custom setting. The setting is checked on every tick, so
 * turning it on or off takes effect without restarting the worker. The internal constructor lets a
 * caller choose a different interval.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Statistics;

namespace SyroRia.Host.Workers;

public sealed class StatisticsRefreshWorker : BackgroundService
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(3);

    private readonly IAgentConfiguration configuration;

    private readonly ILogger<StatisticsRefreshWorker> logger;

    private readonly TimeSpan refreshInterval;

    private readonly AgentStatistics statistics;

    public StatisticsRefreshWorker(ILogger<StatisticsRefreshWorker> logger,
        IAgentConfiguration configuration, AgentStatistics statistics) : this(logger, configuration, statistics,
        RefreshInterval)
    {
    }

    internal StatisticsRefreshWorker(ILogger<StatisticsRefreshWorker> logger,
        IAgentConfiguration configuration, AgentStatistics statistics, TimeSpan refreshInterval)
    {
        this.logger = logger;
        this.configuration = configuration;
        this.statistics = statistics;
        this.refreshInterval = refreshInterval;
    }

    /// <summary>
    /// This can be called without the timer; on a tick where the setting is absent it does nothing.
    /// </summary>
    internal void RefreshIfEnabled()
    {
        if (configuration.HasCustomSetting("AutoStatsRefresh"))
        {
            statistics.Refresh();
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Statistics Refresh Worker started");

        // The timer is created outside the try, so a zero or negative interval throws here and the
        // stop message is not logged.
        using var timer = new PeriodicTimer(refreshInterval);

        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                RefreshIfEnabled();
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            logger.LogInformation("Statistics Refresh Worker stopped");
        }
    }
}
