/*
 * Trace details for an HTTP request, building display names from the verb and the plain or
 * wildcarded URL.
 */
namespace Mindscape.Elrolix.APM.Messages.Binary
{
    public class HttpTraceDetails : TraceDetails
    {
        /// <summary>
        /// StatusCode starts at 200 until set.
        /// </summary>
        public HttpTraceDetails(int processId,
            int threadId,
            int sequenceNo,
            string apiKey) : base(processId, threadId, sequenceNo, apiKey) => StatusCode = 200;

        /// <summary>
        /// E.g. Verb "GET" and Url "/orders/5" give "GET /orders/5"; without a verb just the URL;
        /// without a URL the base name.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                if (string.IsNullOrEmpty(Url))
                    return base.DisplayName;
                return string.IsNullOrEmpty(Verb) ? Url : $"{Verb} {Url}";
            }
        }

        /// <summary>
        /// Falls back to this class's DisplayName, so an unset WildcardedUrl still yields the verb
        /// and plain URL.
        /// </summary>
        public override string WildcardedDisplayName
        {
            get
            {
                if (string.IsNullOrEmpty(WildcardedUrl))
                    return DisplayName;
                return string.IsNullOrEmpty(Verb) ? WildcardedUrl : $"{Verb} {WildcardedUrl}";
            }
        }

        public string Url { get; set; }

        public string Verb { get; set; }

        public int StatusCode { get; set; }

        public string WildcardedUrl { get; set; }

        public string Scheme { get; set; }

        public string Host { get; set; }

        public string Path { get; set; }
    }
}
