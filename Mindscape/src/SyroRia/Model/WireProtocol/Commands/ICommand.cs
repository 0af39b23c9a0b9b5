namespace Mindscape.SyroRia.Model.WireProtocol.Commands
{
    /// <summary>
    /// Contains information about an incomming command
    /// </summary>
    public interface ICommand
    {
        /// <summary>
        /// Gets or sets the type of the command
        /// </summary>
        CommandType Type { get; set; }

        /// <summary>
        /// Gets or sets the Process Id of the targeted process
        /// </summary>
        int ProcessId { get; set; }
        
        /// <summary>
        /// Gets or sets the thread Id the command was executed on
        /// </summary>
        int ThreadId { get; set; }

        /// <summary>
        /// Gets or sets the timestamp of the event 
        /// </summary>
        long Timestamp { get; set; }

        /// <summary>
        /// Gets a unique key that identifies the trace itself. Normally processid crossed with threadid, but careful parsing needs to be done for commands such as process_start and process_end.
        /// </summary>
        long UniqueTraceKey { get; }

        /// <summary>
        /// Gets a unique key that identifies the trace itself. Normally processid crossed with threadid, but careful parsing needs to be done for commands such as process_start and process_end.
        /// </summary>
        string UniqueTraceKeyAsText { get; }

        /// <summary>
        /// Gets a unique key that identifies the process
        /// </summary>
        long UniqueProcessKey { get; }
    }
}
