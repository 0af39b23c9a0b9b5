/*
 * Does not transmit anything. It converts each binary DetailsBundle into a TraceBundle through
 * BundleConverter and puts the result on the trace processing queue for another consumer. The time
 * each conversion takes is logged at Info level. Any failure in converting or enqueuing is logged
 * and reported as false.
 */
using System;
using System.Linq;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Queue;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Converters;

namespace Mindscape.SyroRia.Transmitters
{
    public class JsonBatchForwarder : IBatchTransmitter
    {
        private readonly IAgentLogger _logger;
        private readonly IProcessingQueue<TraceBundle> _traceBundleQueue;

        public JsonBatchForwarder(IAgentLogger logger, IProcessingQueue<TraceBundle> traceBundleQueue)
        {
            _logger = logger;
            _traceBundleQueue = traceBundleQueue;
        }

        /// <summary>
        /// Every exception is caught here, so a bundle that fails to convert returns false instead
        /// of throwing out of the caller's send loop.
        /// </summary>
        public bool Send(DetailsBundle bundle)
        {
            try
            {
                var sw = new System.Diagnostics.Stopwatch();
                sw.Start();
                var withoutBinary = BundleConverter.Convert(bundle);
                sw.Stop();
                _logger.Log(bundle.Key, LogLevel.Info, string.Format("Conversion of {0} took {1}ms", bundle.PrimaryTrace.Key, sw.ElapsedMilliseconds));
                _traceBundleQueue.Enqueue(withoutBinary);
                return true;
            }
            catch (Exception exception)
            {
                _logger.LogException(exception);
            }
            return false;
        }

        public bool Send(System.Collections.Generic.List<DetailsBundle> bundles)
        {
            // All stops at the first false, so bundles after a failed one are neither converted
            // nor enqueued. An empty list gives true.
            return bundles.All(Send);
        }
    }
}
