/*
 * State shared by the TCP and UDP receivers: the outgoing byte-array queue, the logger, the
 * cancellation token, and the packet and byte counters behind the ITraceReceiver properties.
 */
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Queue;
using System.Threading;

namespace Mindscape.SyroRia.Receivers
{
    public abstract class TraceReceiverBase
    {
        protected readonly IProcessingQueue<byte[]> _queue;
        protected readonly CancellationToken _token;
        protected readonly IAgentLogger _logger;
        /// <summary>
        /// Subclasses increment these directly as packets arrive; the properties only read them.
        /// </summary>
        protected long _packetsReceived;
        protected long _bytesReceived;

        public long PacketsReceived => _packetsReceived;

        public long BytesReceived => _bytesReceived;

        protected TraceReceiverBase(IProcessingQueue<byte[]> queue, IAgentLogger logger, CancellationToken token)
        {
            _queue = queue;
            _logger = logger;
            _token = token;
        }
    }
}
