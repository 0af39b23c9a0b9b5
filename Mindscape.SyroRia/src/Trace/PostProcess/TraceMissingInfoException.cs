/*
 * Exception type for traces lacking required information; it adds nothing beyond the standard
 * Exception constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Mindscape.SyroRia.Trace.PostProcess
{
    [Serializable]
    public class TraceMissingInfoException : Exception
    {
        public TraceMissingInfoException()
        {
        }

        public TraceMissingInfoException(string message)
            : base(message)
        {
        }

        public TraceMissingInfoException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Needed with [Serializable] so the exception can be rebuilt from serialized data.
        /// </summary>
        protected TraceMissingInfoException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
