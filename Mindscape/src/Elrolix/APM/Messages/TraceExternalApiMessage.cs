/*
 * Plain record pairing an integer id with the URI of an external call.
 */
namespace Mindscape.Elrolix.APM.Messages
{
    public class TraceExternalApiMessage
    {
        public int Id { get; set; }
        public string Uri { get; set; }
    }
}
