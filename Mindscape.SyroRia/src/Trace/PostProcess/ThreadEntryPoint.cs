/*
 * Data holder for one thread entry point, keyed by execution context and callback ids.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.PostProcess
{
    public class ThreadEntryPoint
    {
        public TraceDetails Trace { get; set; }

        public DetailsBundle OwningBundle { get; set; }

        public ProfiledMethodCall MethodCall { get; set; }

        public ulong ExecutionContextId { get; set; }

        public ulong CallbackId { get; set; }

        private string _threadCorrelator;
        /// <summary>
        /// Built once on first read, e.g. ids 5 and 12 give "5:12"; later id changes are not
        /// reflected.
        /// </summary>
        public string ThreadCorrelator => _threadCorrelator ?? (_threadCorrelator = ExecutionContextId + ":" + CallbackId);
    }
}
