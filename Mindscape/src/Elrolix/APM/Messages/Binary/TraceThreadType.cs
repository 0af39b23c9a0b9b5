namespace Mindscape.Elrolix.APM.Messages.Binary
{
    /// <summary>
    /// Indicates the kind of thread a trace belongs to
    /// </summary>
    public enum TraceThreadType
    {
        /// <summary>
        /// The kind of thread is not set
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// A root thread
        /// </summary>
        Root = 1,

        /// <summary>
        /// A child thread
        /// </summary>
        Child = 2
    }
}
