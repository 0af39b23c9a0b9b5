using System.IO;
using Mindscape.SyroRia.Common.ProfilerConfiguration;

namespace Mindscape.SyroRia.Common.Utilities
{
    public static class BlacklistUtils
    {
        /// <summary>
        /// The file the agent writes the key's blacklist to.
        /// </summary>
        public static string GetBlacklistFilePath(IAgentPathConfiguration configuration, string apiKey)
        {
            return Path.Combine(configuration.BlacklistDirectoryPath, ApiKeySanitizer.Sanitize(apiKey) + ".txt");
        }
    }
}
