/*
 * Holds two batch transmitters. One writes each bundle as a compressed package file into a target
 * directory. The other fans every send out to a list of inner batch transmitters and returns true
 * only if all of them succeed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Compressed;

namespace Mindscape.SyroRia.Transmitters
{
    public class LocalFileBatchTransmitter : IBatchTransmitter
    {
        private readonly ILogger _logger;
        private readonly string _targetDirectory;

        public LocalFileBatchTransmitter(ILogger logger, string targetDirectory)
        {
            _logger = logger;
            _targetDirectory = targetDirectory;
        }

        public bool Send(DetailsBundle bundle)
        {
            // With no directory set, every send fails at once and nothing is logged.
            if (string.IsNullOrEmpty(_targetDirectory))
            {
                return false;
            }

            try
            {
                var package = CompressedTracePackage.Compress(new List<DetailsBundle> { bundle });
                // The file name is made of the process id, thread id and sequence number, for
                // example "1200-7-3.package". A second bundle with the same three values
                // overwrites the earlier file.
                File.WriteAllBytes(Path.Combine(_targetDirectory, string.Format("{0}-{1}-{2}.package", bundle.ProcessId, bundle.PrimaryTrace.ThreadId, bundle.PrimaryTrace.SequenceNo)), package);
                return true;
            }
            catch (IOException e)
            {
                _logger.LogException(e);
            }

            return false;
        }

        public bool Send(List<DetailsBundle> bundles)
        {
            // All stops at the first failed write, so later bundles in the batch are not written.
            return bundles.All(Send);
        }
    }

    /// <summary>
    /// Each send goes to every inner transmitter in turn.
    /// </summary>
    public class MulticastBatchTransmitter : IBatchTransmitter
    {
        private List<IBatchTransmitter> _transmitters;

        public MulticastBatchTransmitter()
        {
            _transmitters = new List<IBatchTransmitter>();
        }

        /// <summary>
        /// The list reference is stored as passed, so AddTransmitter also adds to the caller's
        /// list.
        /// </summary>
        public MulticastBatchTransmitter(List<IBatchTransmitter> transmitters)
        {
            _transmitters = transmitters;
        }

        public void AddTransmitter(IBatchTransmitter transmitter)
        {
            _transmitters.Add(transmitter);
        }

        public bool Send(DetailsBundle bundle)
        {
            bool sent = true;
            foreach (var tX in _transmitters)
            {
                // This uses &= rather than &&, so each transmitter is still called after an
                // earlier one fails. With no transmitters the result is true.
                sent &= tX.Send(bundle);
            }

            return sent;
        }

        public bool Send(List<DetailsBundle> bundles)
        {
            bool sent = true;
            foreach (var tX in _transmitters)
            {
                sent &= tX.Send(bundles);
            }

            return sent;
        }
    }
}
