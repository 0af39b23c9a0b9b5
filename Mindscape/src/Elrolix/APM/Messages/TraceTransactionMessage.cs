/*
 * HTTP request data for a trace. TraceMessage.GetWildcardedName falls back to Url when
 * WildcardedUrl is null.
 */
namespace Mindscape.Elrolix.APM.Messages
{
    public class TraceTransactionMessage
    {
        public string Url { get; set; }
        public string HttpMethod { get; set; }
        public int StatusCode { get; set; }
        public string WildcardedUrl { get; set; }
    }
}
