namespace Mindscape.Elrolix.APM.Messages.Binary
{
    /// <summary>
    /// Indicates if a thread was terminated by a profiler or otherwise
    /// </summary>
    public enum TerminationReason
    {
        /// <summary>
        /// The thread/process hasn't been terminated
        /// </summary>
        NotTerminated = 0, 

        /// <summary>
        /// The profiler has reached the upper bound for maximum allowed calls in the current thread
        /// </summary>
        MaximumCallCountReached, 

        /// <summary>
        /// The profiler has reached the upper bound for maximum allowed duration for the current thread
        /// </summary>
        MaximumDurationReached
    }
}
