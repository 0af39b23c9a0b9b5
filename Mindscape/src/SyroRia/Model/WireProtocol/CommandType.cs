namespace Mindscape.SyroRia.Model.WireProtocol
{
    /// <summary>
    /// These values are the wire command codes. Changing a number breaks agreement with the
    /// profiler.
    /// </summary>
    public enum CommandType
    {
        /// <summary>
        /// Unknown Command
        /// </summary>
        CT_UNKNOWN = 0,

        /// <summary>
        /// Indicates a method is begining, followed by FunctionId, FunctionToken, StackArguments
        /// </summary>
        CT_BEGIN = 1,

        /// <summary>
        /// Indicates a method is ending, followed by FunctionId
        /// </summary>
        CT_END = 2,

        /// <summary>
        /// Method was found having comments with LightSpeed commands, followed by FuncitonId, CommentType, CommentText
        /// </summary>
        CT_METHODINFO = 3,

        /// <summary>
        /// Exception is being thrown followed by ExceptionId, ExceptionObjectId
        /// </summary>
        CT_EXCEPTION_THROWN = 4,

        /// <summary>
        /// An exceptions are varying frequency
        /// </summary>
        CT_EXCEPTION_FRAME = 5,

        /// <summary>
        /// An exception is caught (Reserved, not supported by CoreCLR)
        /// </summary>
        CT_EXCEPTION_CAUGHT = 6,

        /// <summary>
        /// A thread is started
        /// </summary>
        CT_THREAD_START = 7,

        /// <summary>
        /// A thread is ended
        /// </summary>
        CT_THREAD_END = 8,

        /// <summary>
        /// Process starts, returns ProcessName, PID, AppDomainID, AppDomainName should be second command sent to host
        /// </summary>
        CT_PROCESS_START = 9,

        /// <summary>
        /// Process ends, all details collected should be sent to the trace/general/fiber gathering infrastructor
        /// </summary>
        CT_PROCESS_END = 10,

        /// <summary>
        /// Process sets the CPU frequency being used for overhead tracing, sent after PROCESS_TYPE
        /// </summary>
        CT_PROCESS_FREQUENCY = 11,

        /// <summary>
        /// Process type and technology, sent directly after process start for applications of different technology
        /// </summary>
        CT_PROCESS_TYPE = 12,

        /// <summary>
        /// Flag that a thread should be discarded
        /// </summary>
        CT_DISCARD_TRACE = 13,

        /// <summary>
        /// Implies the profiler sampling, which the agent must react on
        /// </summary>
        CT_PROFILER_SAMPLING = 14,
        
        /// <summary>
        /// Adds additional meta information about inlined methods
        /// </summary>
        CT_METHODINFO_2 = 15,

        /// <summary>
        /// Indicates a SqlCommand or a SqlCode detected (Reserved, not used by CoreCLR)
        /// </summary>
        CT_SQL_INFORMATION = 100,

        /// <summary>
        /// Indicates http request information has been detected (Reserved, not used by CoreCLR)
        /// </summary>
        CT_HTTP_INCOMING_INFORMATION = 101,

        /// <summary>
        /// Indicates http request information (Reserved, not used by CoreCLR)
        /// </summary>
        CT_HTTP_OUTGOING_INFORMATION = 102,

        /// <summary>
        /// Application specific collected batch
        /// </summary>
        CT_BATCH = 250
    }
}
