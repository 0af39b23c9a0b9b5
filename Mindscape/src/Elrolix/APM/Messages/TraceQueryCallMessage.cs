/*
 * Call-tree node that its constructor types as Query, adding the query id, command text, host and
 * database of the statement.
 */
namespace Mindscape.Elrolix.APM.Messages
{
    public class TraceQueryCallMessage : TraceCallMessage
    {
        public int QueryId { get; set; }
        public string CommandText { get; set; }
        public string Host { get; set; }
        public string Database { get; set; }

        public TraceQueryCallMessage()
        {
            Type = TraceCallType.Query;
        }
    }
}
