/*
 * Call-tree node whose constructor replaces the base default Method with Exception. It adds an
 * exception id and a correlation id.
 */
namespace Mindscape.Elrolix.APM.Messages
{
    public class TraceExceptionCallMessage : TraceCallMessage
    {
        public TraceExceptionCallMessage()
        {
            Type = TraceCallType.Exception;
        }

        public int ExceptionId { get; set; }
        public string CorrelationId { get; set; }
    }
}
