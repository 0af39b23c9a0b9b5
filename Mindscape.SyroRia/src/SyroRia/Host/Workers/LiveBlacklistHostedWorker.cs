/*
 * Hosts the live blacklist loop as a background service: it waits until the shared pipeline
 * context source yields a context, then passes the stopping token to that context's live blacklist
 * worker and runs it until it returns or is cancelled.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SyroRia.Core.Services;

namespace SyroRia.Host.Workers;

public sealed class LiveBlacklistHostedWorker : BackgroundService
{
    private readonly AgentPipelineContextSource contextSource;

    private readonly ILogger<LiveBlacklistHostedWorker> logger;

    public LiveBlacklistHostedWorker(ILogger<LiveBlacklistHostedWorker> logger, AgentPipelineContextSource contextSource)
    {
        this.logger = logger;
        this.contextSource = contextSource;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Live Blacklist Hosted Worker started");

        // A cancellation caused by the stopping token is swallowed, and any other exception
        // propagates after the stop message is logged.
        try
        {
            var context = await contextSource.WaitForContextAsync(stoppingToken);
            await context.LiveBlacklistWorker.Execute(stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            logger.LogInformation("Live Blacklist Hosted Worker stopped");
        }
    }
}
