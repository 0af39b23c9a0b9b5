namespace Mindscape.SyroRia.Statistics
{
    public class TraceProcessingStatistics
    {
        /// <summary>
        /// How long the Agent has been running for, in seconds
        /// </summary>
        public double UpTime { get; set; }

        /// <summary>
        /// The total number of traces processed since the agent started
        /// </summary>
        public long TotalProcessed { get; set; }

        /// <summary>
        /// The number of traces discarded by the agent's sampling mechanism
        /// </summary>
        public long DiscardedBySampling { get; set; }
        
        /// <summary>
        /// The number of traces discarded by the profiler's sampling mechanism
        /// </summary>
        public long DiscardedByProfilerSampling { get; set; }

        /// <summary>
        /// The number of traces discarded as they did not remain in the exclude list
        /// </summary>
        public long DiscardedByFilter { get; set; }

        /// <summary>
        /// The number of traces discarded as they could not have a valid duration
        /// </summary>
        public long DiscardedAsTerminated { get; set; }
        
        /// <summary>
        /// The total number of traces post processed since the agent started
        /// </summary>
        public long PostProcessed { get; set; }
        
        /// <summary>
        /// The number of traces currently queued to be sent to Elrolix
        /// </summary>
        public long QueuedForDelivery { get; set; }
        
        /// <summary>
        /// The number of batches that could not be delivered to Elrolix
        /// </summary>
        public long DeliveryFailedTotal { get; set; }
        
        /// <summary>
        /// The number of batches that could not be delivered to Elrolix because the API key was invalid
        /// </summary>
        public long DeliveryFailedInvalidApiKey { get; set; }
        
        /// <summary>
        /// The number of batches that could not be delivered to Elrolix because the APM endpoint was invalid
        /// </summary>
        public long DeliveryFailedInvalidInvalidEndpoint { get; set; }
        
        /// <summary>
        /// The number of batches that could not be delivered to Elrolix because the agent was rate limited
        /// </summary>
        public long DeliveryFailedInvalidRateLimited { get; set; }

        /// <summary>
        /// Cumulative milliseconds. Dividing by PostProcessed gives the mean time per trace.
        /// </summary>
        public long TotalPostProcessingTimeInMillis { get; set; }
        public long TotalThreadDetectionProcessingTimeInMillis { get; set; }
    }
}
