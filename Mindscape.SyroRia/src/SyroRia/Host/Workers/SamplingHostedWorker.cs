/*
 * Hosts the sampling loop: it waits for the shared pipeline context source to provide a context,
 * then runs that context's sampling worker with the stopping token until it returns. Cancellation
 * from the stopping token is swallowed and the stop message is always logged, while other
 * exceptions propagate.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SyroRia.Core.Services;

namespace SyroRia.Host.Workers;

public sealed class SamplingHostedWorker : BackgroundService
{
    private readonly AgentPipelineContextSource contextSource;

    private readonly ILogger<SamplingHostedWorker> logger;

    public SamplingHostedWorker(ILogger<SamplingHostedWorker> logger, AgentPipelineContextSource contextSource)
    {
        this.logger = logger;
        this.contextSource = contextSource;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Sampling Hosted Worker started");

        try
        {
            var context = await contextSource.WaitForContextAsync(stoppingToken);
            await context.SamplingWorker.Execute(stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            logger.LogInformation("Sampling Hosted Worker stopped");
        }
    }
}
