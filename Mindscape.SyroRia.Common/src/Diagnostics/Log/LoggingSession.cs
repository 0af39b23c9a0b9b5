using System;
using System.IO;
using Mindscape.SyroRia.Common.Agent;
using Mindscape.SyroRia.Common.Logging;
using Newtonsoft.Json;

namespace Mindscape.SyroRia.Common.Diagnostics.Log
{
    /// <summary>
    /// Records the running agent into the session folder: while started, the agent logs at Debug
    /// and writes its traces to the folder's "traces"; on end, the configured trace folder and log
    /// level come back and the agent's statistics and log files are copied in.
    /// </summary>
    public class LoggingSession : ILoggingSession
    {
        private readonly SessionDetail _session;
        private readonly IAgentConfiguration _agentConfiguration;
        private readonly IOutputLogger _outputLogger;
        private readonly AgentConnector _agentConnector;
        private bool _started;

        public LoggingSession(SessionDetail session, IAgentConfiguration agentConfiguration, IOutputLogger outputLogger)
        {
            _session = session;
            _agentConfiguration = agentConfiguration;
            _outputLogger = outputLogger;
            _agentConnector = new AgentConnector(agentConfiguration.AgentManagementListeningPort);
        }

        public string SessionId => _session.SessionId;

        public void Start()
        {
            var directory = _session.SessionDirectory;
            directory.Create();
            _started = true;

            var agentInformation = _agentConnector.GetAgentInformation();
            File.WriteAllText(Path.Combine(directory.FullName, "agent.json"), JsonConvert.SerializeObject(agentInformation, Formatting.Indented));
            _agentConnector.SetLogLevel(LogLevel.Debug);
            _agentConnector.SetTraceFolder(directory.CreateSubdirectory("traces").FullName);
            _outputLogger.WriteLine($"Diagnostics session {SessionId} started (agent: {agentInformation.Status}).");
        }

        public void End()
        {
            if (!_started)
            {
                return;
            }

            _started = false;
            var directory = _session.SessionDirectory.FullName;
            _agentConnector.SetTraceFolder(_agentConfiguration.TraceFolder ?? string.Empty);
            _agentConnector.SetLogLevel(_agentConfiguration.LogLevel);

            try
            {
                File.WriteAllText(Path.Combine(directory, "statistics.json"), _agentConnector.DumpStatistics());
            }
            catch (Exception ex)
            {
                _outputLogger.WriteLine("No agent statistics: " + ex.Message);
            }

            if (Directory.Exists(_agentConfiguration.LogDirectoryPath))
            {
                foreach (var logFile in Directory.GetFiles(_agentConfiguration.LogDirectoryPath, "*.log"))
                {
                    using (var source = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var target = File.Create(Path.Combine(directory, Path.GetFileName(logFile))))
                    {
                        source.CopyTo(target);
                    }
                }
            }

            _outputLogger.WriteLine($"Diagnostics session {SessionId} recorded in {directory}.");
        }

        public void Dispose()
        {
            End();
        }
    }
}
