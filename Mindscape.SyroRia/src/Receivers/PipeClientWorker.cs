/*
 * Reads raw chunks from a connected named pipe and queues each chunk as its own byte array. It
 * stops on cancellation, disconnection or a zero-byte read, then closes the pipe. No length
 * prefixes are parsed, so one queued array is exactly what a single Read returned. DataReceived
 * reports each chunk's size before it is queued.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using Mindscape.SyroRia.Queue;

namespace Mindscape.SyroRia.Receivers
{
    public class PipeClientWorker : IDisposable
    {
        private const int BufferSize = 1024 * 64; // 64KB Receive Buffer

        private readonly NamedPipeServerStream _pipe;
        private readonly IProcessingQueue<byte[]> _queue;
        private readonly CancellationToken _token;

        /// <summary>
        /// Reused for every read; each chunk is copied out, so queued arrays don't share this
        /// buffer.
        /// </summary>
        private byte[] _receiveBuffer = new byte[BufferSize];

        public event EventHandler<int> DataReceived;

        public PipeClientWorker(NamedPipeServerStream pipe, IProcessingQueue<byte[]> queue, CancellationToken token)
        {
            _pipe = pipe;
            _queue = queue;
            _token = token;
        }

        public void Execute()
        {
            while (!_token.IsCancellationRequested)
            {
                // Checked before each read, so a pipe that disconnected between reads ends the
                // loop.
                if (!_pipe.IsConnected)
                    break;

                // Read blocks until data arrives; zero bytes means the client closed the pipe.
                var bytesIn = _pipe.Read(_receiveBuffer, 0, BufferSize);

                if (bytesIn == 0)
                {
                    break;
                }

                DataReceived?.Invoke(this, bytesIn);

                // The copy is needed because the next Read overwrites the receive buffer; a
                // 300-byte read queues a new 300-byte array.
                var packetBytes = new byte[bytesIn];
                Array.Copy(_receiveBuffer, 0, packetBytes, 0, bytesIn);

                _queue.Enqueue(packetBytes);
            }

            // Runs on every loop exit, cancellation included; Dispose disposes the same pipe.
            _pipe.Close();
        }

        public void Dispose()
        {
            _pipe.Dispose();
        }
    }
}
