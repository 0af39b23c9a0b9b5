/*
 * Declares the settings the agent runs with, read as properties once the configuration is built.
 * Only the log level and the trace folder have setters, and each is paired with its own change
 * event. HasCustomSetting lets callers probe keys that no property reads. Directory paths sit in
 * IAgentPathConfiguration, which IAgentConfiguration extends.
 */
using System;
using System.Net;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.Model;

namespace Mindscape.SyroRia.Common
{
    public interface IAgentConfiguration : IAgentPathConfiguration
    {
        string ElrolixClientApiKey { get; }
        string ApiEndpoint { get; }
        string DebugEndpoint { get; }
        /// <summary>
        /// Trace ports for TCP and UDP are separate settings, and UDP also has a multicast address.
        /// </summary>
        int TraceTcpListeningPort { get; }
        int TraceUdpListeningPort { get; }
        IPAddress TraceUdpMulticastAddress { get; }
        int AgentManagementListeningPort { get; }
        TimeSpan PollForMessagesInterval { get; }
        int PostProcessingThreads { get; }
        int ThreadProcessingThreads { get; }
        int MicrosecondThreshold { get; }
        int MaxArchivedLogFiles { get; }
        int MaximumTraceCallCount { get; }
        int MaximumTraceDurationMinutes { get; }
        int MaximumActiveTraceBuilders { get; }
        int LongRunningTraceCleanupFrequencySeconds { get; }
        bool LogErrorsToElrolix { get; }
        LogLevel LogLevel { get; }
        string TraceFolder { get; }
        string LocalInboundTraceFolder { get; }
        string ProfilerCommandStreamFilePath {get;}
        string TraceListenPipeName { get; }
        bool RunAsService { get; }
        int MaximumTracesPerApiBatch { get; }
        int MaximumInternalQueueLength { get; }
        string AWSMetadataHost { get; }
        string AzureMetadataHost { get; }
        bool WriteSourceFiles { get; }
        bool DiscardTerminatedTraces { get; }
        /// <summary>
        /// This is a flags enum, so a value may combine several transports; AzureOverride sets
        /// File.
        /// </summary>
        NetworkTransmissionMode NetworkTransmissionMode { get; }
        bool LiveBlacklistingEnabled { get; }
        int QuickMethodDurationMicroseconds { get; }
        int QuickMethodCounter { get; }
        /// <summary>
        /// The S3 service URL diagnostics sessions are uploaded to.
        /// </summary>
        string DiagnosticsUploadEndpoint { get; }

        /// <summary>
        /// True when the merged settings hold a value under the key, also for keys no member reads.
        /// </summary>
        bool HasCustomSetting(string key);

        event EventHandler LogLevelChanged;
        event EventHandler TraceFolderChanged;
        /// <summary>
        /// These are the only members that change a value after construction. Their names match the
        /// SetLogLevel and SetTraceFolder commands that AgentConnector sends to the agent.
        /// </summary>
        void SetLogLevel(LogLevel logLevel);
        void SetTraceFolder(string traceFolder);

        void LogConfiguration(ILogger logger);
    }

    public interface IAgentPathConfiguration
    {
        /// <summary>
        /// AzureOverride supplies defaults for these three paths under keys equal to the property
        /// names.
        /// </summary>
        string LogDirectoryPath { get; }
        string SettingsDirectoryPath { get; }
        string BlacklistDirectoryPath { get; }
    }
}
