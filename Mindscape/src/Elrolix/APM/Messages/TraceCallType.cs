using System;

namespace Mindscape.Elrolix.APM.Messages
{
    /// <summary>
    /// Indicates the call type of a profiled call.
    /// </summary>
    public enum TraceCallType
    {
        /// <summary>
        /// Represents a entire trace. 
        /// </summary>
        Trace = 0,

        /// <summary>
        /// Represents a method wrapped in a profiler event.
        /// </summary>
        Method = 1,

        /// <summary>
        /// Represents a database query wrapped in a profiler event.
        /// </summary>
        Query = 2,

        /// <summary>
        /// Represents an external call wrapped in a profiler event.
        /// </summary>
        ExternalApi = 3,

        /// <summary>
        /// Represents a Mindscape.Elrolix.APM.Messages.ProfiledCall performed by the .NET or another system libraries, <!-- or another library configured to be reported as a system library -->.
        /// </summary>
        System = 4,

        /// <summary>
        /// Pattern to match known libraries
        /// </summary>
        KnownLibrary = 5,

        /// <summary>
        /// The thread was waiting for user input
        /// </summary>
        WaitForUserInput = 6,

        /// <summary>
        /// Thread is waiting for other code to finish execution
        /// </summary>
        WaitForSyncronization = 7,

        /// <summary>
        /// The thread is performing a JIT compilation of a method.
        /// </summary>
        JITCompilation = 8,

        /// <summary>
        /// The thread is performing an exception
        /// </summary>
        Exception = 9,

        /// <summary>
        /// The thread is waiting for the execution of another thread
        /// </summary>
        Thread = 10
    }
}
