/*
 * Describes one external call by CallId: URL, wildcarded URL, HTTP verb and status code.
 */
namespace Mindscape.Elrolix.APM.Messages.Binary
{
    public class ProfiledExternalCallInfo
    {
        public int CallId { get; set; }

        public string Url { get; set; }

        public string WildcardedUrl { get; set; }

        public string HttpVerb { get; set; }

        public ushort StatusCode { get; set; }
    }
}
