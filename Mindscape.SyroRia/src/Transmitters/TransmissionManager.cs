/*
 * Runs up to two background loops that drain queues and deliver what they find. The batch loop
 * gathers DetailsBundle items into batches of up to the maximum count for the batch transmitter.
 * The trace loop sends TraceBundle items one at a time through the trace transmitter. Execute
 * repeats each loop until the token is cancelled, pausing 100ms between passes. It turns thrown
 * exceptions into failure counters, split by HTTP status. Both loops update the same Processed and
 * Failed counters.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Queue;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Transmitters
{
    public class TransmissionManager : ITransmissionManager
    {
        private readonly IProcessingQueue<DetailsBundle> _batchQueue;
        private readonly IProcessingQueue<TraceBundle> _traceQueue;
        private readonly IBatchTransmitter _batchTransmitter;
        private readonly ITraceTransmitter _traceTransmitter;
        private readonly CancellationToken _token;
        private readonly IAgentLogger _logger;
        /// <summary>
        /// This is both the list capacity and the upper bound on a batch. Each batch starts with
        /// one bundle already in it, so a value of 0 or 1 gives single-bundle batches.
        /// </summary>
        private readonly int _maxBatchCount;

        public TransmissionManager(IAgentLogger logger, IProcessingQueue<DetailsBundle> batchQueue, IProcessingQueue<TraceBundle> traceQueue, IBatchTransmitter batchTransmitter, ITraceTransmitter traceTransmitter, int maxBatchCount, CancellationToken token)
        {
            _logger = logger;
            _batchQueue = batchQueue;
            _traceQueue = traceQueue;
            _batchTransmitter = batchTransmitter;
            _traceTransmitter = traceTransmitter;
            _token = token;
            _maxBatchCount = maxBatchCount;
        }

        /// <summary>
        /// Counts bundles handed to a transmitter. It is increased before the send, whether or not
        /// the send succeeds.
        /// </summary>
        public int Processed { get; private set; }
        /// <summary>
        /// Counts exceptions that ended a pass of a loop, not sends that returned false.
        /// </summary>
        public int Failed { get; private set; }
        public int InvalidApiKey { get; private set; }
        public int InvalidEndpoint { get; private set; }
        public int RateLimited { get; private set; }

        /// <summary>
        /// Either transmitter may be null, and then its loop is not started. Both tasks take the
        /// token, so a token that is already cancelled keeps them from running.
        /// </summary>
        public void Start()
        {
            if (_batchTransmitter != null)
            {
                Task.Factory.StartNew(() => Execute(SendBatches), _token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }

            if (_traceTransmitter != null)
            {
                Task.Factory.StartNew(() => Execute(SendTraces), _token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// A null from Dequeue is treated as an empty queue. The method returns, and Execute waits
        /// 100ms before calling it again. For example, with a maximum of 3 and 7 bundles queued,
        /// the transmitter gets batches of 3, 3 and 1.
        /// </summary>
        private void SendBatches()
        {
            var bundle = _batchQueue.Dequeue();

            while (bundle != null)
            {
                var batch = new System.Collections.Generic.List<DetailsBundle>(_maxBatchCount)
                {
                    bundle
                };

                while (batch.Count < _maxBatchCount)
                {
                    bundle = _batchQueue.Dequeue();
                    if (bundle == null)
                    {
                        break;
                    }
                    batch.Add(bundle);
                }

                Processed += batch.Count;

                // The result is only logged; false does not change any counter. An exception
                // leaves this pass, and bundles still queued are picked up on the next pass.
                var success = _batchTransmitter.Send(batch);
                _logger.Log("", LogLevel.Info, string.Format("Delivered batch of {0} traces, success = {1}", batch.Count, success));
                bundle = _batchQueue.Dequeue();
            }
        }

        private void SendTraces()
        {
            var bundle = _traceQueue.Dequeue();
            while (bundle != null)
            {
                // Counted before the send, so a failed or throwing send is still included.
                Processed++;

                var success = _traceTransmitter.Send(bundle);
                _logger.Log(bundle.Id, LogLevel.Info, string.Format("Delivered trace, success = {0}", success));
                bundle = _traceQueue.Dequeue();
            }
        }

        /// <summary>
        /// Runs the loop until cancellation. An exception only ends the current pass; the next pass
        /// starts after the pause.
        /// </summary>
        private void Execute(Action loopFunc)
        {
            while (!_token.IsCancellationRequested)
            {
                try
                {
                    loopFunc();
                }
                catch (HttpRequestException webException)
                {
                    Failed++;
                    // A null status means no response was received, for example when the host is
                    // unreachable. Status codes other than 403, 404 and 429 add only to Failed and
                    // log nothing.
                    if (webException.StatusCode != null)
                    {
                        switch ((int)webException.StatusCode)
                        {
                            case 403:
                                InvalidApiKey++;
                                _logger.Log("Could not send trace to API uplink, invalid API key (403)");
                                break;
                            case 404:
                                InvalidEndpoint++;
                                _logger.Log("Could not send trace to API uplink, invalid API endpoint (404)");
                                break;
                            case 429:
                                RateLimited++;
                                _logger.Log("Could not send trace to API uplink, rate limited (429)");
                                break;
                        }
                    }
                    else
                    {
                        _logger.Log("Could not send trace to API uplink: " + webException.Message);
                    }
                }
                catch (Exception exception)
                {
                    Failed++;
                    _logger.LogException(exception);
                }
                // Waits 100ms or until cancellation, whichever comes first, so a cancel stops the
                // loop without the full pause.
                _token.WaitHandle.WaitOne(100);
            }

            _logger.Log("TransmissionManager stopped");
        }
    }
}
