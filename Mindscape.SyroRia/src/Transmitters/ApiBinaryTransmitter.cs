/*
 * Sends compressed binary trace packages to the API's bulk traces endpoint. Bundles are packed
 * with CompressedTracePackage and passed, with their API key, to the base class's binary Send.
 * Batches are split by API key first, so each request carries bundles for one key only.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Utils;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Compressed;

namespace Mindscape.SyroRia.Transmitters
{
    public class ApiBinaryTransmitter : ApiTransmitterBase, IBatchTransmitter
    {
        private readonly string _apiEndpoint;

        public ApiBinaryTransmitter(string apiEndpoint, string agentId, IAgentLogger logger, IHttpClientProxy httpClient, CancellationToken cancellationToken)
            : base(logger, agentId, httpClient, cancellationToken)
        {
            // Trailing slashes are trimmed before the suffix is added, so "host/api/" and
            // "host/api" both become "host/api/traces/bulk".
            _apiEndpoint = apiEndpoint.TrimEnd(new[] { '/' }) + "/traces/bulk";
        }

        public bool Send(DetailsBundle bundle)
        {
            // A single bundle is still compressed as a one-element list, so it uses the same
            // package format as a batch.
            var package = CompressedTracePackage.Compress(new List<DetailsBundle> { bundle });
            Logger.Log(bundle.Key, Common.Logging.LogLevel.Debug, string.Format("Compressed package is {0} bytes", package.Length));
            return Send(_apiEndpoint, bundle.ApiKey, package);
        }

        public bool Send(List<DetailsBundle> bundles)
        {
            // Groups keep the order in which their keys first appear. For example, bundles with
            // keys A, B, A give two requests: one package holding the two A bundles, then one
            // holding the B bundle.
            var bundlesByApiKey = bundles.GroupBy(x => x.ApiKey);
            bool sentAll = true;
            foreach (var group in bundlesByApiKey)
            {
                var package = CompressedTracePackage.Compress(group.ToList());

                Logger.LogDebug(string.Format("Sending {0} traces with API key {1} ({2} bytes)", group.Count(), group.Key, package.Length));

                // An error status or an unreachable API throws and ends the batch; otherwise the
                // result is true only if every group was accepted.
                sentAll &= Send(_apiEndpoint, group.Key, package);
            }

            return sentAll;
        }
    }
}
