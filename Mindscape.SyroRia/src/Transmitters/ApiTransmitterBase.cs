using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Utils;
using Mindscape.Elrolix.APM.Messages;
using Newtonsoft.Json;

namespace Mindscape.SyroRia.Transmitters
{
    /// <summary>
    /// Shared HTTP posting for API transmitters: each attempt succeeds only on 202 Accepted, and
    /// transport faults are retried.
    /// </summary>
    public abstract class ApiTransmitterBase
    {
        private const int API_SEND_RETRY_LIMIT = 5;
        private static readonly MediaTypeHeaderValue JsonMediaType = MediaTypeHeaderValue.Parse("application/json");
        private static readonly MediaTypeHeaderValue OctetStreamMediaType = MediaTypeHeaderValue.Parse("application/octet-stream"); 

        protected readonly IAgentLogger Logger;

        private readonly string _agentId;
        private readonly IHttpClientProxy _httpClient;
        private readonly CancellationToken _cancellationToken;

        protected ApiTransmitterBase(IAgentLogger logger, string agentId, IHttpClientProxy httpClient, CancellationToken cancellationToken)
        {
            Logger = logger;
            _agentId = agentId;
            _httpClient = httpClient;
            _cancellationToken = cancellationToken;
        }

        protected bool Send(string endpoint, string apiKey, string payload)
        {
            return TrySendWithRetry(() =>
            {
                // Note - StreamContent follows the IDisposable pattern, and disposing it disposes the underlying stream.
                // PostAsync is blocking, so both the HttpContent and underlying MemoryStream can be disposed safely (according to MSDN).
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(payload)))
                using (var content = new StreamContent(stream))
                {
                    content.Headers.Add("x-apikey", apiKey);
                    content.Headers.Add("x-agentid", _agentId);
                    content.Headers.ContentType = JsonMediaType;
                    // Blocking on Result turns transport failures into AggregateException, the
                    // only kind the retry loop catches.
                    return _httpClient.PostAsync(endpoint, content, _cancellationToken).Result.StatusCode == HttpStatusCode.Accepted;
                }
            });
        }

        protected bool Send(string endpoint, string apiKey, byte[] payload)
        {
            return TrySendWithRetry(() =>
            {
                // Note - StreamContent follows the IDisposable pattern, and disposing it disposes the underlying stream.
                // PostAsync is blocking, so both the HttpContent and underlying MemoryStream can be disposed safely (according to MSDN).
                using (var stream = new MemoryStream(payload))
                using (var content = new StreamContent(stream))
                {
                    content.Headers.Add("x-apikey", apiKey);
                    content.Headers.Add("x-agentid", _agentId);
                    content.Headers.ContentType = OctetStreamMediaType;

                    var response = _httpClient.PostAsync(endpoint, content, _cancellationToken).Result;

                    // An error status is thrown with its code, without a retry, so the caller can
                    // count it; any other status than 202 returns false.
                    response.EnsureSuccessStatusCode();
                    return response.StatusCode == HttpStatusCode.Accepted;
                }
            });
        }

        /// <summary>
        /// Up to five attempts, stopped early by cancellation; exceptions other than
        /// AggregateException, and the last attempt's HttpRequestException, propagate to the caller.
        /// </summary>
        private bool TrySendWithRetry(Func<bool> send)
        {
            var attempts = 0;
            do
            {
                attempts++;

                try
                {
                    return send();
                }
                catch (AggregateException e)
                {
                    // An unreachable API, after the last attempt, counts as a failed delivery.
                    if (attempts == API_SEND_RETRY_LIMIT && e.InnerException is HttpRequestException last)
                    {
                        throw last;
                    }

                    // Either waits before the next attempt or logs, depending on cancellation and
                    // the attempt count.
                    WaitAndLog(attempts, e);
                }
            }
            while (attempts < API_SEND_RETRY_LIMIT && !_cancellationToken.IsCancellationRequested);

            return false;
        }

        private void WaitAndLog(int attempts, AggregateException e)
        {
            // During shutdown, cancellation exceptions are expected and are not logged.
            if (_cancellationToken.IsCancellationRequested)
            {
                foreach (var ex in e.Flatten().InnerExceptions)
                {
                    if (!(ex is TaskCanceledException))
                    {
                        Logger.LogException(ex);
                    }
                }
            }
            else
            {
                // Only the final failure is logged; earlier ones wait a second, cut short if
                // cancellation is signalled.
                if (attempts == API_SEND_RETRY_LIMIT)
                {
                    Logger.LogException(e);
                }
                else
                {
                    _cancellationToken.WaitHandle.WaitOne(1000);
                }
            }
        }
    }
}
