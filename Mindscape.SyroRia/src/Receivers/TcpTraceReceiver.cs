/*
 * Accepts TCP connections on a configured port and splits each connection's byte stream into
 * length-prefixed packets that are queued for processing. TcpTraceReceiver runs the accept loop
 * and starts one thread per client. Each thread runs a TcpClientWorker that shares the receiver's
 * queue and cancellation token, and the worker's DataReceived event feeds the receiver's counters.
 * Each packet starts with a 16-bit length that counts the whole packet, prefix included. Packets
 * and even prefixes can be split across reads, so the worker carries the partial state from one
 * read to the next.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Model.WireProtocol.Commands;
using Mindscape.SyroRia.Queue;

namespace Mindscape.SyroRia.Receivers
{
    public class TcpTraceReceiver : TraceReceiverBase, ITraceReceiver
    {
        private readonly int _port;

        /// <summary>
        /// Null until Execute starts; ConfigureClient replaces it whenever the listener is rebuilt.
        /// </summary>
        private TcpListener _listener;

        public TcpTraceReceiver(IAgentLogger logger, IAgentConfiguration configuration, IProcessingQueue<byte[]> queue, CancellationToken token)
            : base(queue, logger, token)
        {
            _port = configuration.TraceTcpListeningPort;
            _listener = null;
        }

        public void Execute()
        {
            var endpoint = new IPEndPoint(IPAddress.Any, _port);
            ConfigureClient(endpoint);

            while (!_token.IsCancellationRequested)
            {
                try
                {
                    // Blocks until a client connects; stopping the listener, as Dispose does,
                    // makes this wait throw into the catches below.
                    var client = _listener.AcceptTcpClient();
                    if (client != null)
                    {
                        // The remote endpoint text becomes the worker id used in its connect and
                        // disconnect log lines.
                        var worker = new TcpClientWorker(client.Client.RemoteEndPoint.ToString(), client, _logger, _queue, _token);
                        // Runs on worker threads: each queued packet adds one to the packet count
                        // and its length to the byte count.
                        worker.DataReceived += (sender, bytes) =>
                            {
                                _packetsReceived++;
                                _bytesReceived += bytes;
                            };
                        // Each client gets its own thread, so accepting continues while clients
                        // are read; the thread ends when the worker's loop returns.
                        var thread = new Thread(worker.Execute);
                        thread.Start();
                    }
                }
                catch (SocketException)
                {
                    // A socket error during shutdown ends the loop quietly; any other socket error
                    // escapes Execute.
                    if (!_token.IsCancellationRequested)
                        throw;
                }
                catch (ObjectDisposedException)
                {
                    // A disposed listener is rebuilt on the same endpoint and accepting continues.
                    ConfigureClient(endpoint);
                }
                catch (Exception e)
                {
                    // Other failures are logged and the loop keeps accepting.
                    _logger.LogException(e);
                }
                Thread.Sleep(10);
            }

            _logger.Log("TcpTraceReceiver stopped");
        }

        private void ConfigureClient(IPEndPoint endpoint)
        {
            // Stops any previous listener before replacing it, so the port is released first.
            _listener?.Stop();
            _listener = new TcpListener(endpoint);
            _listener.Start();
        }

        public void Dispose()
        {
            _listener?.Stop();
        }
    }

    /// <summary>
    /// Serves one TCP client: reads into a 64 KB buffer and rebuilds length-prefixed packets,
    /// queueing each complete packet as its own array.
    /// </summary>
    public class TcpClientWorker
    {
        private const int BufferSize = 1024 * 64; // 64KB Receive Buffer

        private readonly TcpClient _client;
        private readonly ILogger _logger;
        private readonly IProcessingQueue<byte[]> _queue;
        private readonly CancellationToken _token;
        private string _id;

        /// <summary>
        /// Reused for every read; its first headerCarry bytes may hold a partial length prefix left
        /// from the previous read.
        /// </summary>
        private byte[] _receiveBuffer = new byte[BufferSize];

        public event EventHandler<int> DataReceived;

        public TcpClientWorker(string id, TcpClient client, ILogger logger, IProcessingQueue<byte[]> queue, CancellationToken token)
        {
            _id = id;
            _client = client;
            _logger = logger;
            _queue = queue;
            _token = token;
        }

        public void Execute()
        {
            // Cleared on disconnect, junk data or an exception, each of which also breaks out
            // directly.
            bool running = true;

            _logger.Log($"Client {_id} connected");
            using (var stream = _client.GetStream())
            {
                try
                {
                    // Previous buffer
                    byte[] prevDataArray = null;
                    // Bytes still missing from the packet in prevDataArray; meaningful only while
                    // prevDataArray is non-null.
                    int prevDataLen = 0;
                    // Bytes of the pending packet copied so far, which is also the write offset
                    // for the next fill.
                    int prevDataBytesSoFar = 0;

                    // Bytes of a packet length prefix carried over from the previous read
                    int headerCarry = 0;

                    while (running && !_token.IsCancellationRequested)
                    {
                        // Lack of data does not imply that the client has disconnected (tcp keepalive is on by default)
                        if (!_client.Connected)
                            break;

                        // Read data from stream in to working buffer
                        int bytesIn = stream.Read(_receiveBuffer, headerCarry, BufferSize - headerCarry);

                        if (bytesIn == 0)
                        {
                            // A zero-byte read means the client closed the connection
                            running = false;
                            break;
                        }

                        // Process incoming data into data packets
                        int offset = 0;
                        // Carried prefix bytes sit at the buffer's start, ahead of the new data,
                        // so parsing starts at offset 0; 1 carried byte plus a 10-byte read gives
                        // 11 bytes to parse.
                        int bytesRemaining = bytesIn + headerCarry;
                        headerCarry = 0;

                        while (bytesRemaining > 0)
                        {
                            // Complete previous 'bleed'
                            if (prevDataArray != null)
                            {
                                // A pending packet is filled first from the new data; needing 40
                                // more bytes with 100 available copies 40 and leaves 60 to parse
                                // from offset 40.
                                var bytesToCopy = Math.Min(prevDataLen, bytesRemaining);
                                Array.Copy(_receiveBuffer, offset, prevDataArray, prevDataBytesSoFar, bytesToCopy);
                                bytesRemaining -= bytesToCopy;
                                offset += bytesToCopy;
                                prevDataBytesSoFar += bytesToCopy;
                                prevDataLen -= bytesToCopy;

                                // Still short, so the whole read went into the pending packet;
                                // wait for the next read.
                                if (prevDataLen > 0)
                                    break;

                                DataReceived?.Invoke(this, prevDataArray.Length);
                                _queue.Enqueue(prevDataArray);
                                prevDataArray = null;

                                if (bytesRemaining <= 0)
                                    break; 
                            }

                            // The int16 length prefix may be split across reads; keep the partial prefix for the next read
                            if (bytesRemaining < sizeof(short))
                            {
                                // The lone leftover byte moves to index 0, and the next Read
                                // appends after it with headerCarry 1.
                                Array.Copy(_receiveBuffer, offset, _receiveBuffer, 0, bytesRemaining);
                                headerCarry = bytesRemaining;
                                break;
                            }

                            // Read in the machine's byte order from the packet's first byte, so
                            // the length includes the prefix itself; a negative value also fails
                            // the check below.
                            var packetLength = BitConverter.ToInt16(_receiveBuffer, offset);

                            // If packetLength is less than the MINSIZE of a Elrolix APM packet then we have junk data
                            if (packetLength < CommandBase.HeaderLength)
                            {
                                // Without a valid length the next packet boundary can't be found,
                                // so reading this client stops.
                                running = false;
                                break;
                            }

                            prevDataArray = new byte[packetLength];
                            prevDataBytesSoFar = 0;

                            // A 500-byte packet with 120 bytes left copies 120 now and waits for
                            // 380 from later reads.
                            if (packetLength > bytesRemaining)
                            {
                                // Need More! 'Bleed' the contents into the next packet.
                                Array.Copy(_receiveBuffer, offset, prevDataArray, 0, bytesRemaining);

                                prevDataLen = packetLength - bytesRemaining; // Length we still need for this packet
                                prevDataBytesSoFar = bytesRemaining; // What we have so far
                                bytesRemaining = 0;
                            }
                            else
                            {
                                // Don't bleed. Byte array is good to queue right now.
                                DataReceived?.Invoke(this, packetLength);
                                Array.Copy(_receiveBuffer, offset, prevDataArray, 0, packetLength);
                                _queue.Enqueue(prevDataArray);
                                prevDataArray = null;

                                // Moves past this packet and loops for the next one in the same
                                // read; 120 bytes holding a 50-byte packet leave 70 at offset 50.
                                bytesRemaining -= packetLength;
                                offset += packetLength;
                            }

                        }
                    }
                }
                catch (System.IO.IOException e)
                {
                    // I/O errors from the stream, such as a reset connection, end this client and
                    // are logged without rethrowing.
                    running = false;
                    _logger.LogException(e);
                }
                catch (Exception e)
                {
                    running = false;
                    _logger.LogException(e);
                }
            }
            // Neither catch rethrows, so every exit path reaches the close and the disconnect log
            // line.
            _client.Close();
            _logger.Log($"Client {_id} disconnnecting");
        }
    }
}
