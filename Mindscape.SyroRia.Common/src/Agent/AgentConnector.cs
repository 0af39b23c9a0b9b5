using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.Model;
using Newtonsoft.Json;

namespace Mindscape.SyroRia.Common.Agent
{
    /// <summary>
    /// Sends text commands to the agent on the loopback port, which defaults to 2790. A new
    /// connection is opened for each command.
    /// </summary>
    public class AgentConnector
    {
        private readonly ILogger _logger;
        /// <summary>
        /// The lock is static, so commands from every connector instance in the process are
        /// serialised, whatever port each one uses.
        /// </summary>
        private static object _commandLock = new object();

        public AgentConnector(int port = 2790, ILogger logger = null)
        {
            AgentPort = port;
            _logger = logger;
        }

        public int AgentPort { get; }

        public AgentInformation RegisterAgent()
        {
            // This sends a command to the agent and returns information about the result
            lock (_commandLock)
            {
                return SendCommandAndReadAgentInformation(AgentCommand.Register);
            }
        }

        public AgentInformation DeRegisterAgent()
        {
            // This sends a command to the agent and returns information about the result
            lock (_commandLock)
            {
                return SendCommandAndReadAgentInformation(AgentCommand.DeRegister);
            }
        }

        public AgentInformation GetAgentInformation()
        {
            // This sends an info request to the agent and returns information about it
            lock (_commandLock)
            {
                return SendCommandAndReadAgentInformation(AgentCommand.GetAgentInformation);
            }
        }

        public void RefreshConfiguration()
        {
            // This signals to the agent that some configuration has been changed
            lock (_commandLock)
            {
                SendCommand(AgentCommand.RefreshConfiguration);
            }
        }

        /// <summary>
        /// Only SocketException is turned into a failed response. A JSON parse error still throws
        /// to the caller.
        /// </summary>
        public GenericResponse ReloadApiSettings()
        {
            try
            {
                lock (_commandLock)
                {
                    return SendCommandAndReadResult(AgentCommand.ReloadApiSettings, JsonConvert.DeserializeObject<GenericResponse>);
                }
            }
            catch (SocketException e)
            {
                _logger?.LogException(e);

                return new GenericResponse
                {
                    Success = false,
                    Message = e.Message
                };
            }
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            // This sends a command to the agent and updates the log level used
            lock (_commandLock)
            {
                SendCommand(AgentCommand.SetLogLevel, logLevel.ToString());
            }
        }

        public void SetTraceFolder(string traceFolder)
        {
            // This sends a command to the agent and updates the base trace folder used
            lock (_commandLock)
            {
                SendCommand(AgentCommand.SetTraceFolder, traceFolder);
            }
        }

        public void DumpInternalState(string dumpFolder)
        {
            // This sends a command to the agent and makes it dump it's internal state to the folder passed
            lock (_commandLock)
            {
                SendCommand(AgentCommand.DebugDump, dumpFolder);
            }
        }

        /// <summary>
        /// Not wrapped in a try block, so a SocketException here reaches the caller.
        /// </summary>
        public string DumpStatistics()
        {
            // This sends a command to the agent and returns a string of internal stats
            lock (_commandLock)
            {
                return SendCommandAndReadResult(AgentCommand.DebugStats, s => s);
            }
        }

        /// <summary>
        /// If the agent cannot be reached, this returns ConnectionError instead of throwing. Other
        /// exceptions still propagate.
        /// </summary>
        private AgentInformation SendCommandAndReadAgentInformation(string commandText)
        {
            try
            {
                return SendCommandAndReadResult(commandText, JsonConvert.DeserializeObject<AgentInformation>);
            }
            catch (SocketException)
            {
                return new AgentInformation
                {
                    Status = RegistrationStatus.ConnectionError
                };
            }
        }

        /// <summary>
        /// Reads once, up to ReceiveBufferSize bytes. A reply larger than that, or one split across
        /// packets, is cut short and may fail to parse. The client is not closed if an exception is
        /// thrown.
        /// </summary>
        private T SendCommandAndReadResult<T>(string commandText, Func<string, T> parseResponseFunc)
        {
            var client = new TcpClient(IPAddress.Loopback.ToString(), AgentPort);
            var networkStream = client.GetStream();

            WriteCommand(networkStream, commandText);
            
            byte[] buffer = new byte[client.ReceiveBufferSize];
            int byteCount = networkStream.Read(buffer, 0, client.ReceiveBufferSize);
            string jsonCommandResult = Encoding.UTF8.GetString(buffer, 0, byteCount);

            client.Close();

            return parseResponseFunc(jsonCommandResult);
        }

        /// <summary>
        /// A fire-and-forget send: no reply is read, and connection failures are ignored.
        /// </summary>
        private void SendCommand(string command, params string[] arguments)
        {
            try
            {
                var client = new TcpClient(IPAddress.Loopback.ToString(), AgentPort);
                var networkStream = client.GetStream();

                WriteCommand(networkStream, command, arguments);

                client.Close();
            }
            catch (SocketException)
            {
                // Eat socket exceptions
            }
        }

        /// <summary>
        /// The format is the command followed by |-separated arguments, for example
        /// "SetLogLevel|Debug". An argument that contains | would be read as extra arguments.
        /// </summary>
        private void WriteCommand(Stream stream, string command, params string[] arguments)
        {
            string fullCommand = command;
            if (arguments.Length > 0)
                fullCommand += "|" + string.Join("|", arguments);

            byte[] commandBytes = Encoding.UTF8.GetBytes(fullCommand);
            stream.Write(commandBytes, 0, commandBytes.Length);
        }
    }
}
