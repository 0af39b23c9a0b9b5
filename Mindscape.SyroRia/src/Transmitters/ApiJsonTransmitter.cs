/*
 * Serializes a trace bundle to JSON and sends it to the "/traces" route of a configured API,
 * rejecting bundles without an API key.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Utils;
using Mindscape.Elrolix.APM.Messages;
using Newtonsoft.Json;

namespace Mindscape.SyroRia.Transmitters
{
    public class ApiJsonTransmitter : ApiTransmitterBase, ITraceTransmitter
    {
        private readonly string _apiEndpoint;

        public ApiJsonTransmitter(string apiEndpoint, string agentId, IAgentLogger logger, IHttpClientProxy httpClient, CancellationToken cancellationToken)
            : base(logger, agentId, httpClient, cancellationToken)
        {
            // Trailing slashes are trimmed first, so an endpoint given with or without a final "/"
            // ends up with a single slash before "traces".
            _apiEndpoint = apiEndpoint.TrimEnd('/') + "/traces";
        }

        public bool Send(TraceBundle bundle)
        {
            // A null or empty key logs an error and returns false, so no request is made.
            if (string.IsNullOrEmpty(bundle.ApiKey))
            {
                Logger.Log(bundle.Id, LogLevel.Error, "API Key not specified, abort sending to Elrolix.");
                return false;
            }

            return Send(_apiEndpoint, bundle.ApiKey, JsonConvert.SerializeObject(bundle));
        }
    }
}
