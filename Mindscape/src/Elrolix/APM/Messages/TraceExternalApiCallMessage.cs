/*
 * Call-tree node that its constructor types as ExternalApi, carrying the id of the external call.
 */
namespace Mindscape.Elrolix.APM.Messages
{
    public class TraceExternalApiCallMessage : TraceCallMessage
    {
        public TraceExternalApiCallMessage()
        {
            Type = TraceCallType.ExternalApi;
        }

        public int CallId { get; set; }
    }
}
