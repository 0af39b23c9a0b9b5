namespace Mindscape.Elrolix.APM.Messages.Binary
{
    /// <summary>
    /// Represents the style of thread a graph has
    /// </summary>
    public enum ThreadingStyle
    {
        /// <summary>
        /// Used when it is unknown or otherwise unset (which is true on primary threads).
        /// </summary>
        NotSpecified, 

        /// <summary>
        /// Use when work is performed on a threadpool thread.
        /// </summary>
        ThreadPool, 

        /// <summary>
        /// When the thread was explicitly created through new Thread() or as an IIS children.
        /// </summary>
        ThreadStart, 

        /// <summary>
        /// Use when work is performed on a System.Threading.Tasks.Task
        /// </summary>
        Task, 

        /// <summary>
        /// Used when a work item is added as a task continuation
        /// </summary>
        TaskContinuation, 

        /// <summary>
        /// Used when the thread was started by a System.Threading.Timer
        /// </summary>
        Timer, 

        /// <summary>
        /// Use when the thread was created by asynchronous processing and run by threadpool
        /// </summary>
        Async
    }
}
