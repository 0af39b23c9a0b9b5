/*
 * Drains the relay queue in a loop and forwards its entries to the API, grouped by bundle type and
 * API key. CheckForWork reads up to the configured batch size, groups the entries and calls
 * SendBatch once per group. SendBatch compresses the bundles, sends them and updates the delivery
 * statistics. When the API reports a payload as too large, SendBatch halves the batch recursively
 * until single bundles remain; a single bundle that is still too large is dropped and counted as
 * failed. Errors other than cancellation are logged for each read, so the loop keeps running.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Compressed;
using Mindscape.SyroRia.Common;
using SyroRia.Core.Model;
using SyroRia.Core.Queue;
using SyroRia.Core.Receivers;
using SyroRia.Core.Statistics;
using SyroRia.Core.Transmitters;

namespace SyroRia.Host.Workers;

public sealed class RelayWorker : BackgroundService
{
    private readonly AgentConfiguration agentConfiguration;

    private readonly ElrolixApiClient apiClient;

    private readonly ILogger<RelayWorker> logger;

    private readonly RelayQueue relayQueue;

    private readonly AgentStatistics stats;

    public RelayWorker(ILogger<RelayWorker> logger, RelayQueue relayQueue, AgentConfiguration agentConfiguration, ElrolixApiClient apiClient, AgentStatistics stats)
    {
        this.logger = logger;
        this.relayQueue = relayQueue;
        this.agentConfiguration = agentConfiguration;
        this.apiClient = apiClient;
        this.stats = stats;
    }

    internal async Task CheckForWork(CancellationToken token)
    {
        try
        {
            // The clamp keeps the byte cast in range: a configured 0 or negative value becomes 1,
            // and 300 becomes 255.
            var maxBatchSize = (byte)Math.Clamp(agentConfiguration.MaximumTracesPerApiBatch, 1, byte.MaxValue);
            var batch = await relayQueue.ReadBatchAsync(maxBatchSize, token);

            // Grouping by type and API key makes each request carry bundles for a single key; for
            // example, entries for keys A, B, A give two sends, A with two bundles and B with one.
            foreach (var group in batch.GroupBy(x => new { Type = x.Item1, x.Item2.ApiKey }))
            {
                await SendBatch(group.Key.Type, group.Key.ApiKey, group.Select(x => x.Item2).ToArray(), token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancellation from the token is rethrown so ExecuteAsync can end. Any other
            // exception, including NotImplementedException for non-trace bundles, is logged, and
            // the groups not yet sent from this read are abandoned.
            throw;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error sending batch");
        }
    }

    [ExcludeFromCodeCoverage]
    protected override async Task ExecuteAsync(CancellationToken token)
    {
        logger.Log(LogLevel.Information, "Relay Worker started");

        try
        {
            while (!token.IsCancellationRequested)
            {
                await CheckForWork(token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        finally
        {
            logger.Log(LogLevel.Information, "Relay Worker stopped");
        }
    }

    private async Task SendBatch(BundleTypes type, string apiKey, IReadOnlyList<ISerializableBundle> bundles, CancellationToken token)
    {
        if (type != BundleTypes.Trace)
            throw new NotImplementedException($"Relaying {type} bundles is not implemented.");

        var compressedBundle = TraceCompressionHelpers.Compress(bundles);
        var result = await apiClient.SendTraces(apiKey, compressedBundle, token);

        switch (result)
        {
            case TraceSendResult.Complete:
                stats.TraceStatistics.QueuedForDelivery += bundles.Count;
                logger.Log(LogLevel.Information, "Delivered batch of {BatchCount} {RelayType}", bundles.Count, type);
                break;
            // Halving example: 5 bundles split into 2 and 3; if the 3 are still too large they
            // become 1 and 2, and so on. The two halves are sent in order, one after the other.
            case TraceSendResult.TooLarge when bundles.Count > 1:
                {
                    var midpoint = bundles.Count / 2;
                    logger.LogWarning("Batch of {BatchCount} {RelayType} was too large; retrying as smaller batches", bundles.Count, type);
                    await SendBatch(type, apiKey, bundles.Take(midpoint).ToArray(), token);
                    await SendBatch(type, apiKey, bundles.Skip(midpoint).ToArray(), token);
                    break;
                }
            // A single bundle that is still too large, or any result other than Complete, counts
            // every bundle in this call as failed.
            default:
                stats.TraceStatistics.DeliveryFailedTotal += bundles.Count;
                if (result == TraceSendResult.TooLarge)
                    logger.LogWarning("Dropping one {RelayType} bundle because its compressed payload is too large ({PayloadSize} bytes)", type, compressedBundle.Length);
                else
                    logger.Log(LogLevel.Error, "Failed to deliver batch of {BatchCount} {RelayType}", bundles.Count, type);
                break;
        }
    }
}
