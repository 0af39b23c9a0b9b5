/*
 * Prints what profilers send to the agent over UDP. Execute binds a shared multicast socket and
 * loops on Receive, handing each packet to PrintPacket, which splits batches into their commands
 * and passes each one to PrintCommand for parsing and output. Complete, called from another
 * thread, sets _completed and closes the socket so that a blocked Receive returns and the loop
 * ends.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Mindscape.SyroRia.Common.Cli;
using Mindscape.SyroRia.Common.Diagnostics.Log;
using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Model.WireProtocol;
using Mindscape.SyroRia.Model.WireProtocol.Commands;
using Mindscape.Elrolix.APM.Utilities;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.SyroRia.Common.Diagnostics.Commands
{
    // rgc.exe -tail
    public class AgentTailCommand : Cli.CommandBase
    {
        public const string CommandName = "tail";
        public const string Description = "Print the commands the profiler sends to the agent.";
        /// <summary>
        /// A batch starts with its length, type, command count, counter and process id.
        /// </summary>
        private const int BatchHeaderLength = 13;
        private readonly NetworkTransmissionMode _networkTransmissionMode;
        private readonly IOutputLogger _outputLogger;
        private readonly IAgentConfiguration _agentConfiguration;
        /// <summary>
        /// Kept in a field so Complete can close it from another thread; it stays null until
        /// Execute creates it, hence the null-conditional close.
        /// </summary>
        private UdpClient _client;
        /// <summary>
        /// Volatile so the loop in Execute sees the write that Complete makes on another thread.
        /// </summary>
        private volatile bool _completed;

        /// <summary>
        /// Invalid follows the agent's configured channel. printBytes and printBatches are not
        /// used: the one caller passes false for both.
        /// </summary>
        public AgentTailCommand(NetworkTransmissionMode networkTransmissionMode, bool printBytes, bool printBatches, IOutputLogger outputLogger, IAgentConfiguration agentConfiguration)
        {
            _networkTransmissionMode = networkTransmissionMode;
            _outputLogger = outputLogger;
            _agentConfiguration = agentConfiguration;
        }

        public override string[] ExampleUsages
        {
            get
            {
                return new[]
                {
                    "rgc.exe -tail",
                };
            }
        }

        public override bool HandlesCommand(CommandLineParser cmd)
        {
            return cmd.Has(CommandName);
        }

        /// <summary>
        /// Receives until Complete is called. Only UDP can be shared with a running agent, which
        /// joins the same multicast group with address reuse; its TCP port, pipe and command stream
        /// folder are the agent's alone.
        /// </summary>
        public override void Execute()
        {
            var mode = _networkTransmissionMode == NetworkTransmissionMode.Invalid ? _agentConfiguration.NetworkTransmissionMode : _networkTransmissionMode;
            // HasFlag means a mode that has Udp together with other flags is still accepted.
            if (!mode.HasFlag(NetworkTransmissionMode.Udp))
            {
                _outputLogger.WriteLine("Only the Udp channel can be followed, not " + mode + ".");
                ExitCode = ExitCode.InvalidParameter;
                return;
            }

            using (_client = new UdpClient { ExclusiveAddressUse = false })
            {
                // Address reuse has to be set before Bind for the port already bound by the
                // running agent to be shared.
                _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _client.Client.Bind(new IPEndPoint(IPAddress.Any, _agentConfiguration.TraceUdpListeningPort));
                _client.JoinMulticastGroup(_agentConfiguration.TraceUdpMulticastAddress);
                _outputLogger.WriteLine($"Listening for profiler commands on UDP port {_agentConfiguration.TraceUdpListeningPort}.");

                while (!_completed)
                {
                    // Socket and disposal errors are swallowed only after Complete; any other
                    // exception, or these before Complete, leaves Execute.
                    try
                    {
                        var endpoint = new IPEndPoint(IPAddress.Any, 0);
                        PrintPacket(_client.Receive(ref endpoint));
                    }
                    catch (Exception e) when (_completed && (e is SocketException || e is ObjectDisposedException))
                    {
                    }
                }
            }
        }

        public override void Complete()
        {
            _completed = true;
            // Closing the socket wakes a Receive that is blocked with no traffic; the flag alone
            // would wait for the next packet.
            _client?.Close();
        }

        private void PrintPacket(byte[] packet)
        {
            // Anything too short for a batch header, or whose byte at index 2 is not the batch
            // type, is printed as one command.
            if (packet.Length < BatchHeaderLength || packet[2] != (byte)CommandType.CT_BATCH)
            {
                PrintCommand(packet);
                return;
            }

            var batch = new BatchedCommand(packet);

            // Each command in the batch starts with its own Int16 length, which is also the step to
            // the next one.
            var offset = BatchHeaderLength;
            for (var i = 0; i < batch.CommandCount; i++)
            {
                // With fewer than two bytes left the length is taken as zero, which the next check
                // treats as truncation. For a 30-byte packet, a first length of 10 covers bytes 13
                // to 22 and moves offset to 23; a second length of 8 would end at 31, past 30, so
                // the batch is reported as cut short and its remaining commands are skipped.
                var length = offset + sizeof(short) <= packet.Length ? BitConverter.ToInt16(packet, offset) : 0;
                if (length <= 0 || offset + length > packet.Length)
                {
                    _outputLogger.WriteLine("Batch {0} from process {1} is cut short.", batch.Counter, batch.ProcessId);
                    return;
                }

                // The copied command keeps its own length prefix, since the length counts from the
                // command's first byte.
                var command = new byte[length];
                Array.Copy(packet, offset, command, 0, length);
                PrintCommand(command);
                offset += length;
            }
        }

        private void PrintCommand(byte[] payload)
        {
            // Only InvalidDataException becomes a line of output; other exceptions from the parser
            // propagate out of Execute.
            try
            {
                var command = CommandParser.Parse(payload);
                // A payload the parser does not recognise comes back as null and is printed as
                // hex.
                _outputLogger.WriteLine(command != null ? command.ToString() : "Unknown command " + ByteUtils.GetHexValue(payload));
            }
            catch (InvalidDataException e)
            {
                _outputLogger.WriteLine("Invalid command: " + e.Message);
            }
        }
    }
}
