/*
 * Fetches AWS instance metadata over HTTP and exposes it both as an InstanceMetadata object and as
 * tag pairs. LoadInfo must run before GetInfo or GetTagPairs return real data. Until then, both
 * fall back to an empty InstanceMetadata whose values are all null. Each metadata item is a
 * separate blocking GET against the configured base address.
 */
using System.Net.Http;
using Mindscape.SyroRia.Services;

namespace Mindscape.SyroRia.Trace
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using Common.Logging;

    public class AWSInstanceMetadataService : IInstanceMetadataService, ITagPairSource
    {
        /// <summary>
        /// Null until LoadInfo completes. It is replaced as a whole only after all six lookups
        /// return, so a lookup that throws leaves the previous value in place.
        /// </summary>
        private InstanceMetadata _instanceMetadata;
        private Uri _baseAddress;
        private ILogger _logger;
        private int METADATUM_BUF_SIZE = 512;
        readonly IHttpClientFactory _clientFactory;

        public AWSInstanceMetadataService(IHttpClientFactory clientFactory, Uri baseAddress, ILogger logger)
        {
            _baseAddress = baseAddress;
            _clientFactory = clientFactory;
            _logger = logger;
        }

        public InstanceMetadata GetInfo()
        {
            return _instanceMetadata ?? new InstanceMetadata();
        }

        public void LoadInfo()
        {
            var info = new InstanceMetadata();

            _logger.LogDebug("Loading AWS info");
            info.InstanceId = GetInfoAtPath("instance-id");
            info.Name = GetInfoAtPath("hostname");
            info.PrivateIpAddress = GetInfoAtPath("local-ipv4");
            info.PublicIpAddress = GetInfoAtPath("public-ipv4");
            info.Location = GetInfoAtPath("placement/availability-zone");
            info.SecurityGroups = GetInfoAtPath("security-groups");

            _instanceMetadata = info;
        }

        private string GetInfoAtPath(string path)
        {
            using (var client = _clientFactory.GetClient())
            {
                // Each request gets its own client with a two-second timeout. A timeout or
                // connection failure surfaces as an exception from Result, not as null.
                client.Timeout = TimeSpan.FromMilliseconds(2000);
                client.BaseAddress = _baseAddress;
                _logger.LogDebug($"Making HTTP GET to {client.BaseAddress}{path}");
                var response = client.GetAsync(path).Result;
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                // A single Read of at most METADATUM_BUF_SIZE bytes is taken and then trimmed; for
                // example, a 600-byte value yields at most its first 512 bytes.
                var charbuf = new byte[METADATUM_BUF_SIZE];
                using (Stream stream = response.Content.ReadAsStreamAsync().Result)
                {
                    var count = stream.Read(charbuf, 0, METADATUM_BUF_SIZE);
                    return Encoding.UTF8.GetString(charbuf, 0, count).Trim();
                }
            }
        }

        public IDictionary<string, string> GetTagPairs(int processId)
        {
            var data = GetInfo();

            return data?.GetTagPairs(processId) ?? new Dictionary<string, string>();
        }
    }
}
