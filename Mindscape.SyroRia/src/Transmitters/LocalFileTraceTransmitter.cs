/*
 * Holds three transmitters for TraceBundle objects that are already converted. The first writes
 * each bundle as indented JSON into a directory. The second forwards each bundle to every inner
 * transmitter and combines their results. The third discards bundles and reports success.
 */
using System.IO;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.Elrolix.APM.Messages;
using Newtonsoft.Json;

namespace Mindscape.SyroRia.Transmitters
{
    public class LocalFileTraceTransmitter : ITraceTransmitter
    {
        private readonly ILogger _logger;
        private readonly string _targetDirectory;

        public LocalFileTraceTransmitter(ILogger logger, string targetDirectory)
        {
            _logger = logger;
            _targetDirectory = targetDirectory;
        }

        /// <summary>
        /// There is no check on the directory here. Path.Combine with an empty directory leaves a
        /// bare file name, which resolves against the current working directory.
        /// </summary>
        public bool Send(TraceBundle bundle)
        {
            try
            {
                // Files are named "{ProcessId}-{ThreadId}-{SequenceNo}.json" from the primary
                // trace, for example "1200-7-3.json". An existing file with the same name is
                // overwritten.
                File.WriteAllText(Path.Combine(_targetDirectory, string.Format("{0}-{1}-{2}.json", bundle.PrimaryTrace.ProcessId, bundle.PrimaryTrace.ThreadId, bundle.PrimaryTrace.SequenceNo)), JsonConvert.SerializeObject(bundle, Formatting.Indented));
                return true;
            }
            catch (IOException e)
            {
                _logger.LogException(e);
            }

            return false;
        }
    }

    public class MulticastTraceTransmitter : ITraceTransmitter
    {
        private System.Collections.Generic.List<ITraceTransmitter> _transmitters;

        public MulticastTraceTransmitter()
        {
            _transmitters = new System.Collections.Generic.List<ITraceTransmitter>();
        }

        /// <summary>
        /// The list reference is stored as passed, so AddTransmitter also adds to the caller's
        /// list.
        /// </summary>
        public MulticastTraceTransmitter(System.Collections.Generic.List<ITraceTransmitter> transmitters)
        {
            _transmitters = transmitters;
        }

        public void AddTransmitter(ITraceTransmitter transmitter)
        {
            _transmitters.Add(transmitter);
        }

        public bool Send(TraceBundle bundle)
        {
            bool sent = true;
            foreach (var tX in _transmitters)
            {
                // Every inner transmitter is called even after a failure. The result is true only
                // if all succeed, and it is true when the list is empty.
                sent &= tX.Send(bundle);
            }

            return sent;
        }
    }

    /// <summary>
    /// Accepts every trace bundle and always reports success without using it.
    /// </summary>
    public class NullTraceTransmitter : ITraceTransmitter
    {
        public bool Send(TraceBundle bundle)
        {
            return true;
        }
    }
}
