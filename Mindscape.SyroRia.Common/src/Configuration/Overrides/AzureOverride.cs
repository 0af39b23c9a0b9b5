/*
 * Builds the settings used when the agent runs in Azure. They are fixed paths under the home
 * directory that AzureConfigurationHelper reports, error logging to Elrolix switched on, File
 * transmission mode, and thread and trace-builder limits chosen by the instance's ACU value.
 * AgentConfigurationBuilder.AddAzure merges these over earlier sources.
 */
using System.Collections.Specialized;
using System.IO;
using Mindscape.SyroRia.Common.Model;

namespace Mindscape.SyroRia.Common.Configuration.Overrides
{
    public class AzureOverride
    {
        private const string ConfigSettingLogDirectoryPath = "LogDirectoryPath";
        private const string ConfigSettingSettingsDirectoryPath = "SettingsDirectoryPath";
        private const string ConfigSettingBlacklistDirectoryPath = "BlacklistDirectoryPath";
        private const string ConfigSettingProfilerCommandStreamFilePath = "ProfilerCommandStreamFilePath";
        private const string ConfigSettingLogErrorsToElrolix = "LogErrorsToElrolix";
        private const string ConfigSettingPostProcessingThreads = "PostProcessingThreads";
        private const string ConfigSettingThreadProcessingThreads = "ThreadProcessingThreads";
        private const string ConfigSettingMaximumActiveTraceBuilders = "MaximumActiveTraceBuilders";
        private const string ConfigSettingNetworkTransmissionMode = "NetworkTransmissionMode";

        public static NameValueCollection GetSettings()
        {
            var settings = new NameValueCollection();

            string userHomeDirectory = AzureConfigurationHelper.GetHomeDirectory();

            // All four paths share the home directory as their root; logs, for example, go to
            // home\LogFiles\Elrolix\AgentLogs, with separators chosen by Path.Combine.
            settings[ConfigSettingLogDirectoryPath] = Path.Combine(userHomeDirectory, "LogFiles", "Elrolix", "AgentLogs");
            settings[ConfigSettingSettingsDirectoryPath] = Path.Combine(userHomeDirectory, "Elrolix", "AgentSettings");
            settings[ConfigSettingBlacklistDirectoryPath] = Path.Combine(userHomeDirectory, "Elrolix", "Blacklist");
            settings[ConfigSettingProfilerCommandStreamFilePath] = Path.Combine(userHomeDirectory, "Elrolix", "CommandStream");
            settings[ConfigSettingLogErrorsToElrolix] = "true";
            // The mode is stored as the enum's name text, "File", not as its number.
            settings[ConfigSettingNetworkTransmissionMode] = NetworkTransmissionMode.File.ToString();

            int instanceAcu = AzureConfigurationHelper.DetermineInstanceACU();
            // Tiers use inclusive upper bounds on ACU: 100 gives 1, 1 and 6; 150 gives 1, 1 and
            // 20; 300 gives 2, 2 and 50. Above 420, for example 800, none of these three keys is
            // set here, so any values from earlier sources stay in place.
            if (instanceAcu <= 100)
            {
                settings[ConfigSettingPostProcessingThreads] = "1";
                settings[ConfigSettingThreadProcessingThreads] = "1";
                settings[ConfigSettingMaximumActiveTraceBuilders] = "6";
            }
            else if (instanceAcu <= 210)
            {
                settings[ConfigSettingPostProcessingThreads] = "1";
                settings[ConfigSettingThreadProcessingThreads] = "1";
                settings[ConfigSettingMaximumActiveTraceBuilders] = "20";
            }
            else if (instanceAcu <= 420)
            {
                settings[ConfigSettingPostProcessingThreads] = "2";
                settings[ConfigSettingThreadProcessingThreads] = "2";
                settings[ConfigSettingMaximumActiveTraceBuilders] = "50";
            }
            return settings;
        }
    }
}
