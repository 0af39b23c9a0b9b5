/*
 * Adapts the base settings for Azure hosting. The base constructor first reads the app settings;
 * then LoadAzureOverrides moves the log, settings and blacklist folders under the HOME folder,
 * forces error logging on, and lets environment variables replace a fixed list of settings.
 * Because the overrides run after the base constructor, a non-empty environment value wins over
 * the app setting. RunAsService always reports false here.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using Mindscape.SyroRia.Common.Logging;

namespace Mindscape.SyroRia.Configuration
{
    public class AzureConfiguration : AgentConfiguration
    {
        public AzureConfiguration(NameValueCollection appSettings) : base(appSettings)
        {
            LoadAzureOverrides();
        }

        private void LoadAzureOverrides()
        {
            // With HOME unset, logs go to D:\home\LogFiles\Elrolix\AgentLogs. These three paths
            // replace any app-setting paths, while ProfilerCommandStreamFilePath keeps its base
            // value.
            string homeDirectory = GetHomeDirectory();

            LogDirectoryPath = Path.Combine(homeDirectory, "LogFiles", "Elrolix", "AgentLogs");
            SettingsDirectoryPath = Path.Combine(homeDirectory, "Elrolix", "AgentSettings");
            BlacklistDirectoryPath = Path.Combine(homeDirectory, "Elrolix", "Blacklist");
            // Set unconditionally, so a false app setting is ignored, and no environment variable
            // is consulted for this one.
            LogErrorsToElrolix = true;

            SetOverrideFromEnvironmentIfSet("ApiEndpoint", setting => { ApiEndpoint = setting; });
            // Each parse passes the current value as its default, so an unparsable variable such
            // as Elrolix_TraceUdpListeningPort=abc leaves 2799, or the app-setting value, in
            // place.
            SetOverrideFromEnvironmentIfSet("TraceUdpListeningPort", setting => { TraceUdpListeningPort = ParseInt(setting, TraceUdpListeningPort); });
            SetOverrideFromEnvironmentIfSet("TraceUdpMulticastAddress", setting => { TraceUdpMulticastAddress = ParseIPAddress(setting, TraceUdpMulticastAddress); });
            SetOverrideFromEnvironmentIfSet("AgentManagementUdpListeningPort", setting => { AgentManagementUdpListeningPort = ParseInt(setting, AgentManagementUdpListeningPort); });
            SetOverrideFromEnvironmentIfSet("PollForMessagesInterval", setting => { PollForMessagesInterval = ParseTimeSpan(setting, PollForMessagesInterval); });
            SetOverrideFromEnvironmentIfSet("PostProcessingThreads", setting => { PostProcessingThreads = ParseInt(setting, PostProcessingThreads); });
            SetOverrideFromEnvironmentIfSet("MicrosecondThreshold", setting => { MicrosecondThreshold = ParseInt(setting, MicrosecondThreshold); });
            SetOverrideFromEnvironmentIfSet("MaxArchivedLogFiles", setting => { MaxArchivedLogFiles = ParseInt(setting, MaxArchivedLogFiles); });
            SetOverrideFromEnvironmentIfSet("MaximumTraceCallCount", setting => { MaximumTraceCallCount = ParseInt(setting, MaximumTraceCallCount); });
            SetOverrideFromEnvironmentIfSet("MaximumTraceDurationMinutes", setting => { MaximumTraceDurationMinutes = ParseInt(setting, MaximumTraceDurationMinutes); });
            SetOverrideFromEnvironmentIfSet("LongRunningTraceCleanupFrequencySeconds", setting => { LongRunningTraceCleanupFrequencySeconds = ParseInt(setting, LongRunningTraceCleanupFrequencySeconds); });
            SetOverrideFromEnvironmentIfSet("LogLevel", setting => { LogLevel = ParseEnum<LogLevel>(setting, LogLevel); });
            // Assigned directly rather than through SetTraceFolder; no handler can be attached yet
            // during construction, so no event would reach anyone anyway.
            SetOverrideFromEnvironmentIfSet("TraceFolder", setting => { TraceFolder = setting; });
        }

        public override bool RunAsService => false;

        /// <summary>
        /// The plain "Elrolix_" name is checked first; "APPSETTING_Elrolix_" is used only when that
        /// is unset or empty. Empty values never override.
        /// </summary>
        private void SetOverrideFromEnvironmentIfSet(string appSetting, Action<string> setOverride)
        {
            var setting = Environment.GetEnvironmentVariable($"Elrolix_{appSetting}");
            if (string.IsNullOrEmpty(setting))
                setting = Environment.GetEnvironmentVariable($"APPSETTING_Elrolix_{appSetting}");

            if (!string.IsNullOrEmpty(setting))
                setOverride(setting);
        }

        /// <summary>
        /// Public and static so other code can find the same root without a configuration instance;
        /// an empty HOME is treated like a missing one.
        /// </summary>
        public static string GetHomeDirectory()
        {
            string homeDirectory = Environment.GetEnvironmentVariable("HOME");
            if (string.IsNullOrEmpty(homeDirectory))
                homeDirectory = "D:\\home";

            return homeDirectory;
        }
    }
}
