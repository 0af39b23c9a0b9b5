using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Logging;

namespace Mindscape.SyroRia.Configuration
{
    /// <summary>
    /// Settings read from app settings, with a fixed default for any key that is missing or fails
    /// to parse; the three working folders always sit under the machine-wide application data
    /// folder.
    /// </summary>
    public class AgentConfiguration : IAgentConfiguration, IAgentPathConfiguration
    {
        /// <summary>
        /// Fixed value, not read from app settings or the environment.
        /// </summary>
        public string ElrolixClientApiKey { get { return "YOUR_API_KEY"; } }
        /// <summary>
        /// An interactive session means the process was started by a user rather than the service
        /// host.
        /// </summary>
        public virtual bool RunAsService { get { return !Environment.UserInteractive; } }
        public string ApiEndpoint { get; protected set; }
        public int TraceUdpListeningPort { get; protected set; }
        public IPAddress TraceUdpMulticastAddress { get; protected set; }
        public int AgentManagementUdpListeningPort { get; protected set; }
        public TimeSpan PollForMessagesInterval { get; protected set; }
        public int PostProcessingThreads { get; protected set; }
        public int MicrosecondThreshold { get; protected set; }
        public int MaxArchivedLogFiles { get; protected set; }
        public LogLevel LogLevel { get; protected set; }
        public string TraceFolder { get; protected set; }
        public string LocalInboundTraceFolder { get; protected set; }
        /// <summary>
        /// Internal setter: only code in this assembly can change these limits after construction.
        /// </summary>
        public int MaximumTraceCallCount { get; internal set; }
        public int MaximumTraceDurationMinutes { get; internal set; }
        public int LongRunningTraceCleanupFrequencySeconds { get; protected set; }
        public bool LogErrorsToElrolix { get; protected set; }
        public string LogDirectoryPath { get; protected set; }
        public string SettingsDirectoryPath { get; protected set; }
        public string BlacklistDirectoryPath { get; protected set; }

        public event EventHandler LogLevelChanged;
        public event EventHandler TraceFolderChanged;

        public AgentConfiguration(NameValueCollection appSettings)
        {
            // Only a missing key falls back here; an empty value is kept as the endpoint.
            ApiEndpoint = appSettings["ApiEndpoint"] ?? "https://api.example";
            // Left null when the key is missing; there is no default folder.
            TraceFolder = appSettings["TraceFolder"];
            LocalInboundTraceFolder = appSettings["LocalInboundTraceFolder"];
            TraceUdpListeningPort = ParseInt(appSettings["TraceUdpListeningPort"], defaultValue: 2799);
            TraceUdpMulticastAddress = ParseIPAddress(appSettings["TraceUdpMulticastAddress"], defaultValue: IPAddress.Parse("239.100.15.215"));
            AgentManagementUdpListeningPort = ParseInt(appSettings["AgentManagementUdpListeningPort"], defaultValue: 2790);
            // TimeSpan.TryParse reads "hh:mm:ss", so "00:10:00" equals the default of ten minutes,
            // while a bare "10" means ten days.
            PollForMessagesInterval = ParseTimeSpan(appSettings["PollForMessagesInterval"], defaultValue: TimeSpan.FromMinutes(10));
            PostProcessingThreads = ParseInt(appSettings["PostProcessingThreads"], defaultValue: 4);
            MicrosecondThreshold = ParseInt(appSettings["MicrosecondThreshold"], defaultValue: 2500);
            MaxArchivedLogFiles = ParseInt(appSettings["MaxArchivedLogFiles"], defaultValue: 10);
            MaximumTraceCallCount = ParseInt(appSettings["MaximumTraceCallCount"], defaultValue: 10000);
            MaximumTraceDurationMinutes = ParseInt(appSettings["MaximumTraceDurationMinutes"], defaultValue: 10);
            LongRunningTraceCleanupFrequencySeconds = ParseInt(appSettings["LongRunningTraceCleanupFrequencySeconds"], defaultValue: 60);
            LogErrorsToElrolix = ParseBoolean(appSettings["LogErrorsToElrolix"], defaultValue: true);
            // Enum.TryParse is case-sensitive here and also accepts numeric strings, so "2" parses
            // even if no level has that value.
            LogLevel = ParseEnum<LogLevel>(appSettings["LogLevel"], LogLevel.Info);
            LogDirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Elrolix", "AgentLogs");
            BlacklistDirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Elrolix", "Blacklist");
            SettingsDirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Elrolix", "AgentSettings");
        }

        /// <summary>
        /// Raises LogLevelChanged only when the level actually changes, so setting the same level
        /// twice does not notify listeners.
        /// </summary>
        public void SetLogLevel(LogLevel logLevel)
        {
            if (LogLevel != logLevel)
            {
                LogLevel = logLevel;
                LogLevelChanged?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// String comparison is ordinal and case-sensitive, so a folder differing only in letter
        /// case still counts as a change and raises the event.
        /// </summary>
        public void SetTraceFolder(string traceFolder)
        {
            if (TraceFolder != traceFolder)
            {
                TraceFolder = traceFolder;
                TraceFolderChanged?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Null, empty, non-numeric and out-of-range text all give the default; no range check, so
        /// zero or negative values pass through.
        /// </summary>
        protected int ParseInt(string setting, int defaultValue)
        {
            int result;
            if (!int.TryParse(setting, out result))
                return defaultValue;

            return result;
        }

        /// <summary>
        /// Accepts only "true" or "false" in any letter case; "1" or "yes" give the default.
        /// </summary>
        protected bool ParseBoolean(string setting, bool defaultValue)
        {
            bool result;
            if (!bool.TryParse(setting, out result))
                return defaultValue;

            return result;
        }

        protected IPAddress ParseIPAddress(string setting, IPAddress defaultValue)
        {
            IPAddress result;
            if (!IPAddress.TryParse(setting, out result))
                return defaultValue;

            return result;
        }

        protected T ParseEnum<T>(string setting, T defaultValue) where T : struct
        {
            T result;
            if (!Enum.TryParse(setting, out result))
                return defaultValue;

            return result;
        }

        protected TimeSpan ParseTimeSpan(string setting, TimeSpan defaultValue)
        {
            TimeSpan result;
            if (!TimeSpan.TryParse(setting, out result))
                return defaultValue;

            return result;
        }

        /// <summary>
        /// Writes every effective setting at debug level, after any overrides applied by a
        /// subclass.
        /// </summary>
        public void LogConfiguration(ILogger logger)
        {
            logger.LogDebug("Configured application settings:");
            logger.LogDebug(string.Format("{0}: {1}", "ApiEndpoint", ApiEndpoint));
            logger.LogDebug(string.Format("{0}: {1}", "TraceUdpListeningPort", TraceUdpListeningPort));
            logger.LogDebug(string.Format("{0}: {1}", "TraceUdpMulticastAddress", TraceUdpMulticastAddress));
            logger.LogDebug(string.Format("{0}: {1}", "AgentManagementUdpListeningPort", AgentManagementUdpListeningPort));
            logger.LogDebug(string.Format("{0}: {1}", "PollForMessagesInterval", PollForMessagesInterval));
            logger.LogDebug(string.Format("{0}: {1}", "PostProcessingThreads", PostProcessingThreads));
            logger.LogDebug(string.Format("{0}: {1}", "MicrosecondThreshold", MicrosecondThreshold));
            logger.LogDebug(string.Format("{0}: {1}", "MaxArchivedLogFiles", MaxArchivedLogFiles));
            logger.LogDebug(string.Format("{0}: {1}", "MaximumTraceCallCount", MaximumTraceCallCount));
            logger.LogDebug(string.Format("{0}: {1}", "MaximumTraceDurationMinutes", MaximumTraceDurationMinutes));
            logger.LogDebug(string.Format("{0}: {1}", "LongRunningTraceCleanupFrequencySeconds", LongRunningTraceCleanupFrequencySeconds));
            logger.LogDebug(string.Format("{0}: {1}", "LogErrorsToElrolix", LogErrorsToElrolix));
            logger.LogDebug(string.Format("{0}: {1}", "LogLevel", LogLevel));
            logger.LogDebug(string.Format("{0}: {1}", "TraceFolder", TraceFolder));
            logger.LogDebug(string.Format("{0}: {1}", "LocalInboundTraceFolder", LocalInboundTraceFolder));
            logger.LogDebug(string.Format("{0}: {1}", "LogDirectoryPath", LogDirectoryPath));
            logger.LogDebug(string.Format("{0}: {1}", "SettingsDirectoryPath", SettingsDirectoryPath));
            logger.LogDebug(string.Format("{0}: {1}", "BlacklistDirectoryPath", BlacklistDirectoryPath));
        }
    }
}
