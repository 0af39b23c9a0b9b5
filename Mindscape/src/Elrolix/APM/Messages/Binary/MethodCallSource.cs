namespace Mindscape.Elrolix.APM.Messages.Binary
{
    /// <summary>
    /// Represents the execution code of a given method call.
    /// </summary>
    public enum MethodCallSource
    {
        /// <summary>
        /// Represents a profiled method call.
        /// </summary>
        UserCode = 0,

        /// <summary>
        /// Represents a <see cref="ProfiledCall"/> performed by the .NET or another libraries. <!-- or another library configured to be reported as a system library -->.
        /// </summary>
        System = 1,

        /// <summary>
        /// Pattern to match known libraries
        /// </summary>
        KnownLibrary = 2,

        /// <summary>
        /// The thread was waiting for user input
        /// </summary>
        WaitForUserInput = 3,

        /// <summary>
        /// Thread is waiting for other code to finish execution
        /// </summary>
        WaitForSyncronization = 4,

        /// <summary>
        /// The thread is performing a JIT compilation of a method.
        /// </summary>
        JITCompilation = 5,

        /// <summary>
        /// The thread is performing garbage collection
        /// </summary>
        GarbageCollection = 6,

        /// <summary>
        /// Sources set by the agent's transformers; they follow the values above so those keep their numbers.
        /// </summary>
        Unknown = 7,
        AppDomain = 8,
        ClientIngress = 9,
        Custom = 10,
        Interested = 11,
        Native = 12,
    }
}
