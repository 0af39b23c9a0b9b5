/*
 * Call-tree node that its constructor types as Thread, naming another thread by thread id and
 * sequence number.
 */
namespace Mindscape.Elrolix.APM.Messages
{
    public class TraceThreadCallMessage : TraceCallMessage
    {
        public TraceThreadCallMessage()
        {
            Type = TraceCallType.Thread;
        }

        public int ThreadId { get; set; }
        public int SequenceNo { get; set; }
    }
}
