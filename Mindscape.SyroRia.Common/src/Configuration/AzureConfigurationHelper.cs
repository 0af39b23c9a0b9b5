using System;

namespace Mindscape.SyroRia.Common
{
    /// <summary>
    /// Facts about Azure App Service hosting that the configuration sources and the agent share.
    /// </summary>
    public static class AzureConfigurationHelper
    {
        /// <summary>
        /// True only when both hosting variables are present; evaluated once at type
        /// initialisation.
        /// </summary>
        public static bool InAzure = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME"))
            && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_INSTANCE_ID"));

        /// <summary>
        /// Falls back to "D:\home" when HOME is unset or empty.
        /// </summary>
        public static string GetHomeDirectory()
        {
            string homeDirectory = Environment.GetEnvironmentVariable("HOME");
            if (string.IsNullOrEmpty(homeDirectory))
                homeDirectory = "D:\\home";

            return homeDirectory;
        }

        /// <summary>
        /// Azure compute units of this instance: 100 per core, 210 per core on the PremiumV2 tier
        /// (WEBSITE_SKU). AzureOverride sizes its thread counts from this at 100, 210 and 420.
        /// </summary>
        public static int DetermineInstanceACU()
        {
            var sku = Environment.GetEnvironmentVariable("WEBSITE_SKU");
            var perCore = string.Equals(sku, "PremiumV2", StringComparison.OrdinalIgnoreCase) ? 210 : 100;
            return Environment.ProcessorCount * perCore;
        }
    }
}
