/*
 * Receives UDP datagrams on a configured port after joining a configured multicast group. Each
 * datagram is queued unchanged as one packet, and packets and bytes are counted as they arrive.
 * The loop runs until cancellation. A disposed client is rebuilt and rebound, and a socket error
 * is swallowed during shutdown but rethrown otherwise. Other errors are logged.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Queue;

namespace Mindscape.SyroRia.Receivers
{
    public class UdpTraceReceiver : TraceReceiverBase, ITraceReceiver
    {
        private UdpClient _client;
        private readonly int _port;
        private readonly IPAddress _multicastAddress;

        public UdpTraceReceiver(IAgentLogger logger, IAgentConfiguration configuration, IProcessingQueue<byte[]> queue, CancellationToken token)
            : base(queue, logger, token)
        {
            _port = configuration.TraceUdpListeningPort;
            _multicastAddress = configuration.TraceUdpMulticastAddress;
            // Replaced by the first ConfigureClient call in Execute.
            _client = new UdpClient();
        }

        public void Execute()
        {
            var endpoint = new IPEndPoint(IPAddress.Any, _port);
            ConfigureClient(endpoint);

            while (!_token.IsCancellationRequested)
            {
                try
                {
                    // Receive blocks; endpoint is overwritten with the sender's address, so a later
                    // rebind uses the local listening endpoint instead.
                    var data = _client.Receive(ref endpoint);
                    // One datagram counts as one packet; no length parsing is needed because UDP
                    // keeps message boundaries.
                    _packetsReceived++;
                    _bytesReceived += data.Length;
                    _queue.Enqueue(data);
                }
                catch (SocketException)
                {
                    if (!_token.IsCancellationRequested)
                        throw;
                }
                catch (ObjectDisposedException)
                {
                    ConfigureClient(new IPEndPoint(IPAddress.Any, _port));
                }
                catch (Exception e)
                {
                    _logger.LogException(e);
                }
            }

            _logger.Log("UdpTraceReceiver stopped");
        }

        private void ConfigureClient(IPEndPoint endpoint)
        {
            // Closes the previous client first, so the old socket isn't left open when a new one
            // binds the port.
            _client?.Close();
            _client = new UdpClient
            {
                ExclusiveAddressUse = false
            };
            // Address reuse is set before Bind, where it must be set to take effect, so several
            // sockets can bind the same port.
            _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _client.Client.Bind(endpoint);
            // Joined after Bind, so datagrams sent to the group on this port reach the client.
            _client.JoinMulticastGroup(_multicastAddress);
        }

        public void Dispose()
        {
            // Closing the client makes a blocked Receive throw, and Execute's catches handle it.
            _client?.Close();
        }
    }
}
