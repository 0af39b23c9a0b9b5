/*
 * Turns a name/value settings collection into typed agent settings. The constructor reads each key
 * once. Numbers, booleans, addresses, enums and time spans go through the protected Parse helpers,
 * which return a fixed default for a missing or unparsable value; plain strings take their default
 * only when the key is absent. A copy of the collection is kept so HasCustomSetting can test any
 * key later. Subclasses can reassign the protected setters after the base constructor has run. The
 * log level and trace folder also have public setters that raise a change event when the value
 * really changes.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.Model;

namespace Mindscape.SyroRia.Common
{
    /// <summary>
    /// Settings read from the merged settings, with a fixed default for any key that is missing or
    /// fails to parse; the working folders default to the machine-wide application data folder.
    /// </summary>
    public class AgentConfiguration : IAgentConfiguration, IAgentPathConfiguration
    {
        private const string DefaultElrolixClientApiKey = "YOUR_API_KEY";

        /// <summary>
        /// Copy of the constructor's collection, read only by HasCustomSetting and never written
        /// afterwards.
        /// </summary>
        private readonly NameValueCollection _settings;

        /// <summary>
        /// The key given to the constructor; "YOUR_API_KEY" when none is given.
        /// </summary>
        public string ElrolixClientApiKey { get; }
        /// <summary>
        /// True when the process has no interactive desktop, which Environment.UserInteractive
        /// reports as false for Windows services; virtual so a subclass can fix the answer.
        /// </summary>
        public virtual bool RunAsService { get { return !Environment.UserInteractive; } }
        public string ApiEndpoint { get; protected set; }
        public string DebugEndpoint { get; protected set; }
        public int TraceTcpListeningPort { get; protected set; }
        public int TraceUdpListeningPort { get; protected set; }
        public IPAddress TraceUdpMulticastAddress { get; protected set; }
        public int AgentManagementUdpListeningPort { get; protected set; }
        /// <summary>
        /// The same value as AgentManagementUdpListeningPort, the name the setting is stored under.
        /// </summary>
        public int AgentManagementListeningPort => AgentManagementUdpListeningPort;
        public TimeSpan PollForMessagesInterval { get; protected set; }
        public int PostProcessingThreads { get; protected set; }
        public int ThreadProcessingThreads { get; protected set; }
        public int MaximumActiveTraceBuilders { get; protected set; }
        public int MicrosecondThreshold { get; protected set; }
        public int MaxArchivedLogFiles { get; protected set; }
        public LogLevel LogLevel { get; protected set; }
        public string TraceFolder { get; protected set; }
        public string LocalInboundTraceFolder { get; protected set; }
        public string ProfilerCommandStreamFilePath { get; protected set; }
        public string TraceListenPipeName { get; protected set; }
        public int MaximumTracesPerApiBatch { get; protected set; }
        public int MaximumInternalQueueLength { get; protected set; }
        public string AWSMetadataHost { get; protected set; }
        public string AzureMetadataHost { get; protected set; }
        public bool WriteSourceFiles { get; protected set; }
        public bool DiscardTerminatedTraces { get; protected set; }
        public NetworkTransmissionMode NetworkTransmissionMode { get; protected set; }
        public bool LiveBlacklistingEnabled { get; protected set; }
        public int QuickMethodDurationMicroseconds { get; protected set; }
        public int QuickMethodCounter { get; protected set; }
        public string DiagnosticsUploadEndpoint { get; protected set; }
        /// <summary>
        /// Internal setters, unlike the protected ones, let other code in this assembly change
        /// these two limits after construction, and no event is raised.
        /// </summary>
        public int MaximumTraceCallCount { get; internal set; }
        public int MaximumTraceDurationMinutes { get; internal set; }
        public int LongRunningTraceCleanupFrequencySeconds { get; protected set; }
        public bool LogErrorsToElrolix { get; protected set; }
        public string LogDirectoryPath { get; protected set; }
        public string SettingsDirectoryPath { get; protected set; }
        public string BlacklistDirectoryPath { get; protected set; }

        /// <summary>
        /// Raised only from SetLogLevel; handlers run synchronously on the caller's thread.
        /// </summary>
        public event EventHandler LogLevelChanged;
        public event EventHandler TraceFolderChanged;

        /// <summary>
        /// appSettings must be non-null, since every key is read from it directly; a missing key
        /// yields null from the indexer, which each line maps to its default. The API key comes
        /// only from the argument, never from the settings.
        /// </summary>
        public AgentConfiguration(NameValueCollection appSettings, string elrolixClientApiKey = null)
        {
            _settings = new NameValueCollection(appSettings);
            ElrolixClientApiKey = elrolixClientApiKey ?? DefaultElrolixClientApiKey;
            // The ?? defaults apply only to a missing key: a key present with an empty value keeps
            // the empty string, whereas parsed settings treat empty text as a parse failure and
            // fall back.
            ApiEndpoint = appSettings["ApiEndpoint"] ?? "https://api.example";
            // No default, so both folders stay null when their keys are missing.
            TraceFolder = appSettings["TraceFolder"];
            LocalInboundTraceFolder = appSettings["LocalInboundTraceFolder"];
            // Left null when the key is missing, which leaves the debug service off.
            DebugEndpoint = appSettings["DebugEndpoint"];
            TraceUdpListeningPort = ParseInt(appSettings["TraceUdpListeningPort"], defaultValue: 2799);
            TraceTcpListeningPort = ParseInt(appSettings["TraceTcpListeningPort"], defaultValue: 2798);
            // IPAddress.TryParse accepts both IPv4 and IPv6 text, so an IPv6 value replaces this
            // IPv4 default without complaint.
            TraceUdpMulticastAddress = ParseIPAddress(appSettings["TraceUdpMulticastAddress"], defaultValue: IPAddress.Parse("239.100.15.215"));
            AgentManagementUdpListeningPort = ParseInt(appSettings["AgentManagementUdpListeningPort"], defaultValue: 2790);
            // TimeSpan text is read as d.hh:mm:ss, so "00:10:00" means ten minutes, while a bare
            // "10" parses as ten days rather than falling back to the default.
            PollForMessagesInterval = ParseTimeSpan(appSettings["PollForMessagesInterval"], defaultValue: TimeSpan.FromMinutes(10));
            PostProcessingThreads = ParseInt(appSettings["PostProcessingThreads"], defaultValue: 4);
            ThreadProcessingThreads = ParseInt(appSettings["ThreadProcessingThreads"], defaultValue: 4);
            // int.MaxValue is read by the trace manager as no limit.
            MaximumActiveTraceBuilders = ParseInt(appSettings["MaximumActiveTraceBuilders"], defaultValue: int.MaxValue);
            MaximumTracesPerApiBatch = ParseInt(appSettings["MaximumTracesPerApiBatch"], defaultValue: 100);
            MaximumInternalQueueLength = ParseInt(appSettings["MaximumInternalQueueLength"], defaultValue: 10000);
            MicrosecondThreshold = ParseInt(appSettings["MicrosecondThreshold"], defaultValue: 2500);
            MaxArchivedLogFiles = ParseInt(appSettings["MaxArchivedLogFiles"], defaultValue: 10);
            MaximumTraceCallCount = ParseInt(appSettings["MaximumTraceCallCount"], defaultValue: 10000);
            MaximumTraceDurationMinutes = ParseInt(appSettings["MaximumTraceDurationMinutes"], defaultValue: 10);
            LongRunningTraceCleanupFrequencySeconds = ParseInt(appSettings["LongRunningTraceCleanupFrequencySeconds"], defaultValue: 60);
            LogErrorsToElrolix = ParseBoolean(appSettings["LogErrorsToElrolix"], defaultValue: true);
            // Enum names match case-sensitively; numeric text also parses, even a number that
            // names no LogLevel member.
            LogLevel = ParseEnum<LogLevel>(appSettings["LogLevel"], LogLevel.Info);
            // Flag names combine with commas, e.g. "Udp, File".
            NetworkTransmissionMode = ParseEnum(appSettings["NetworkTransmissionMode"], NetworkTransmissionMode.Udp);
            AWSMetadataHost = appSettings["AWSMetadataHost"] ?? "169.254.169.254";
            AzureMetadataHost = appSettings["AzureMetadataHost"] ?? "169.254.169.254";
            DiagnosticsUploadEndpoint = appSettings["DiagnosticsUploadEndpoint"] ?? "https://s3.amazonaws.com";
            TraceListenPipeName = appSettings["TraceListenPipeName"] ?? "SyroRiaTraces";
            WriteSourceFiles = ParseBoolean(appSettings["WriteSourceFiles"], defaultValue: false);
            DiscardTerminatedTraces = ParseBoolean(appSettings["DiscardTerminatedTraces"], defaultValue: false);
            LiveBlacklistingEnabled = ParseBoolean(appSettings["LiveBlacklistingEnabled"], defaultValue: true);
            QuickMethodDurationMicroseconds = ParseInt(appSettings["QuickMethodDurationMicroseconds"], defaultValue: 10);
            QuickMethodCounter = ParseInt(appSettings["QuickMethodCounter"], defaultValue: 50);
            // Each folder default is built at construction time from the machine-wide application
            // data folder, e.g. <CommonApplicationData>\Elrolix\AgentLogs; nothing here creates
            // the folder.
            LogDirectoryPath = appSettings["LogDirectoryPath"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Elrolix", "AgentLogs");
            BlacklistDirectoryPath = appSettings["BlacklistDirectoryPath"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Elrolix", "Blacklist");
            SettingsDirectoryPath = appSettings["SettingsDirectoryPath"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Elrolix", "AgentSettings");
            ProfilerCommandStreamFilePath = appSettings["ProfilerCommandStreamFilePath"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Elrolix", "CommandStream");
        }

        /// <summary>
        /// True when the merged settings hold a non-empty value under the key, including keys that
        /// no property reads.
        /// </summary>
        public bool HasCustomSetting(string key)
        {
            // Only the copy made in the constructor is read, so a level or folder changed later
            // through SetLogLevel or SetTraceFolder does not show up here.
            return !string.IsNullOrEmpty(_settings[key]);
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            if (LogLevel != logLevel)
            {
                // Stored before the event fires, so handlers that read LogLevel see the new level.
                LogLevel = logLevel;
                LogLevelChanged?.Invoke(this, new EventArgs());
            }
        }

        public void SetTraceFolder(string traceFolder)
        {
            // String != compares by value and ordinally, so a change in letter case alone counts
            // as a new folder and raises the event; null to null raises nothing.
            if (TraceFolder != traceFolder)
            {
                TraceFolder = traceFolder;
                TraceFolderChanged?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Null, empty, non-numeric or out-of-range text makes int.TryParse fail and returns the
        /// default: "abc" or "3000000000" for the UDP port gives 2799. Any in-range value, zero or
        /// negative included, is returned as given.
        /// </summary>
        protected int ParseInt(string setting, int defaultValue)
        {
            int result;
            if (!int.TryParse(setting, out result))
                return defaultValue;

            return result;
        }

        /// <summary>
        /// bool.TryParse accepts only "true" or "false" in any letter case, with surrounding white
        /// space; "1" or "yes" fall back to the default.
        /// </summary>
        protected bool ParseBoolean(string setting, bool defaultValue)
        {
            bool result;
            if (!bool.TryParse(setting, out result))
                return defaultValue;

            return result;
        }

        /// <summary>
        /// Like the other helpers, protected so subclasses can reuse it; AzureConfiguration passes
        /// the current property as the default, so bad override text keeps the earlier value.
        /// </summary>
        protected IPAddress ParseIPAddress(string setting, IPAddress defaultValue)
        {
            IPAddress result;
            if (!IPAddress.TryParse(setting, out result))
                return defaultValue;

            return result;
        }

        /// <summary>
        /// The struct constraint lets T be inferred from defaultValue, as in the
        /// NetworkTransmissionMode call, but it admits any struct; Enum.TryParse throws
        /// ArgumentException when T is not an enum.
        /// </summary>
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
        /// Reads the properties, not the raw settings, so it shows values after defaults and
        /// subclass overrides; a null value such as a missing DebugEndpoint prints as nothing after
        /// the colon. The API key, WriteSourceFiles, DiscardTerminatedTraces,
        /// DiagnosticsUploadEndpoint and the two quick-method values are not written.
        /// </summary>
        public virtual void LogConfiguration(ILogger logger)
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
            logger.LogDebug(string.Format("{0}: {1}", "ProfilerCommandStreamFilePath", ProfilerCommandStreamFilePath));
            logger.LogDebug(string.Format("{0}: {1}", "DebugEndpoint", DebugEndpoint));
            logger.LogDebug(string.Format("{0}: {1}", "TraceTcpListeningPort", TraceTcpListeningPort));
            logger.LogDebug(string.Format("{0}: {1}", "TraceListenPipeName", TraceListenPipeName));
            logger.LogDebug(string.Format("{0}: {1}", "NetworkTransmissionMode", NetworkTransmissionMode));
            logger.LogDebug(string.Format("{0}: {1}", "ThreadProcessingThreads", ThreadProcessingThreads));
            logger.LogDebug(string.Format("{0}: {1}", "MaximumActiveTraceBuilders", MaximumActiveTraceBuilders));
            logger.LogDebug(string.Format("{0}: {1}", "MaximumTracesPerApiBatch", MaximumTracesPerApiBatch));
            logger.LogDebug(string.Format("{0}: {1}", "MaximumInternalQueueLength", MaximumInternalQueueLength));
            logger.LogDebug(string.Format("{0}: {1}", "AWSMetadataHost", AWSMetadataHost));
            logger.LogDebug(string.Format("{0}: {1}", "AzureMetadataHost", AzureMetadataHost));
            logger.LogDebug(string.Format("{0}: {1}", "LiveBlacklistingEnabled", LiveBlacklistingEnabled));
        }
    }
}
