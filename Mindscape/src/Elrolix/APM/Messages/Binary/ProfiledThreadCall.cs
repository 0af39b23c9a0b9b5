using Mindscape.Elrolix4Net.Attributes;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
    public class ProfiledThreadCall: ProfiledCall
    {
        private string _threadCorrelator;

        public int ThreadId { get; set; }

        public int SequenceNo { get; set; }

        public ulong ExecutionContextId { get; set; }

        public ulong CallbackId { get; set; }

        public ulong ContinuationId { get; set; }

        public ulong CompletedTaskId { get; set; }

        // For synchronous threads, we need to also capture the 
        // method from which we spawned the thread in order to
        // relate its place in the call hierarchy
        public string SourceMethod { get; set; }

        public long DurationToNextNeighbour { get; set; }

        /// <summary>
        /// Cached as "ExecutionContextId:CallbackId"; setting those properties directly leaves the
        /// cached value stale.
        /// </summary>
        public string ThreadCorrelator
        {
            get { return _threadCorrelator ?? (_threadCorrelator = $"{ExecutionContextId}:{CallbackId}"); }
        }

        /// <summary>
        /// Use this rather than the setters so the cached correlator is rebuilt on the next read.
        /// </summary>
        public void UpdateThreadCorrelator(ulong executionContextId, ulong callbackId)
        {
            ExecutionContextId = executionContextId;
            CallbackId = callbackId;
            _threadCorrelator = null;
        }

        public ThreadingStyle ThreadingStyle { get; set; }

        public TraceDetails OwningThread { get; set; }

        public bool CorrelatesWithASingleThread { get; set; }
    }
}
