using System.IO;
using Elrolix.ConfigurationUtil.IIS;

namespace Mindscape.SyroRia.Common.ProfilerConfiguration
{
    /// <summary>
    /// Turns an API key into the name of its blacklist file, without ".txt".
    /// </summary>
    public static class ApiKeySanitizer
    {
        /// <summary>
        /// The name the utility's BlacklistFileName gives the key, so a profiler set up by either
        /// tool finds the file the agent writes. A key that is no valid API key throws
        /// ArgumentException.
        /// </summary>
        public static string Sanitize(string apiKey)
        {
            ApiKeyValidation.TryNormalize(apiKey, out var canonicalApiKey);
            return Path.GetFileNameWithoutExtension(BlacklistFileName.Create(canonicalApiKey));
        }
    }
}
