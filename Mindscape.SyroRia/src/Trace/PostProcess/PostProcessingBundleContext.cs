/*
 * Carries the state that all transformers share while one bundle is post-processed. This covers
 * the bundle itself, thread entry and exit points, exception delivery points, exception sites and
 * async state keyed by id. Exception sites are collected up front from the primary trace and every
 * thread trace. The context also gathers timestamped log lines. When source writing is on, it
 * keeps a byte snapshot of the bundle taken at construction, and Dump writes that snapshot to the
 * debug folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common.Logging;

namespace Mindscape.SyroRia.Trace.PostProcess
{
    public class PostProcessingBundleContext
    {
        private readonly List<string> _logMessages;
        private readonly byte[] _source;
        private readonly string _key;
        private readonly string _debugFolder;
        private readonly ILogger _logger;
        private readonly DetailsBundle _bundle;
        private readonly List<ThreadEntryPoint> _threadEntryPoints;
        private readonly List<ProfiledThreadCall> _threadExitPoints;
        private readonly List<ExceptionDeliveryPoint> _exceptionDeliveryPoints;
        private readonly List<ExceptionSite> _exceptionSites;
        private readonly Dictionary<ulong, AsyncStateCapture> _asyncState;

        public PostProcessingBundleContext(string debugFolder, DetailsBundle bundle, ILogger logger, bool writeSourceFiles)
        {
            // Colons are replaced so the key can be used in file names in Dump; for example, a:b
            // becomes a-b.
            _key = bundle.Key.Replace(":", "-");
            if (writeSourceFiles)
            {
                // Serialized before any transformer runs, so Dump writes the bundle as it arrived.
                _source = bundle.ToBytes();
            }
            _logMessages = new List<string>();
            _debugFolder = debugFolder;
            _logger = logger;
            _bundle = bundle;
            _threadExitPoints = new List<ProfiledThreadCall>();
            _threadEntryPoints = new List<ThreadEntryPoint>();
            _exceptionDeliveryPoints = new List<ExceptionDeliveryPoint>();
            _exceptionSites = new List<ExceptionSite>();
            _asyncState = new Dictionary<ulong, AsyncStateCapture>();

            _exceptionSites.AddRange(
                bundle.PrimaryTrace.Calls
                    .OfType<ProfiledExceptionCall>()
                    .Select(c => new ExceptionSite { Call = c, Trace = bundle.PrimaryTrace })
                );

            // ThreadTraces may be null or empty. The primary trace gets no such check and must be
            // present.
            if (bundle.ThreadTraces != null && bundle.ThreadTraces.Count > 0)
            {
                bundle.ThreadTraces.ForEach(t => {
                    _exceptionSites.AddRange(
                    t.Calls
                        .OfType<ProfiledExceptionCall>()
                        .Select(c => new ExceptionSite { Call = c, Trace = t })
                    );
                });
            }
        }

        public DetailsBundle Bundle => _bundle;
        public List<ThreadEntryPoint> ThreadEntryPoints => _threadEntryPoints;
        public List<ProfiledThreadCall> ThreadExitPoints => _threadExitPoints;
        public List<ExceptionDeliveryPoint> ExceptionDeliveryPoints => _exceptionDeliveryPoints;
        public List<ExceptionSite> ExceptionSites => _exceptionSites;
        public Dictionary<ulong, AsyncStateCapture> AsyncState => _asyncState;

        public void Log(string message)
        {
            // Messages stay in memory and reach disk only through Dump.
            _logMessages.Add("[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm.ss") + "]: " + message);
        }

        public void Dump()
        {
            // Does nothing without a debug folder or without a snapshot, which is the case
            // whenever writeSourceFiles was false.
            if (string.IsNullOrEmpty(_debugFolder) || _source == null)
                return;

            try
            {
                if (!Directory.Exists(_debugFolder))
                {
                    Directory.CreateDirectory(_debugFolder);
                }
                
                // Invalid file-name characters are removed by splitting the display name on them
                // and joining the pieces; for example, A/B becomes AB.
                string fileName = Path.Combine(_debugFolder, _key + "-" + string.Join(string.Empty, Bundle.PrimaryTrace.DisplayName.Split(Path.GetInvalidFileNameChars())) + ".source");
                var logFile = Path.Combine(_debugFolder, _key + ".log");

                File.WriteAllBytes(fileName, _source);
                
                // The log file is written only when at least one message was logged.
                if (_logMessages.Count > 0)
                {
                    File.WriteAllLines(logFile, _logMessages);
                }
            }
            catch (IOException ex)
            {
                _logger.LogException(ex);
            }
        }
    }
}
