namespace Mindscape.Elrolix.APM.Messages.Binary
{
    /// <summary>
    /// Query metadata, matched to query calls by QueryId.
    /// </summary>
    public class ProfiledQueryInfo
    {
        public string Provider { get; set; }

        /// <summary>
        /// Stable ID for all queries executed by a given provider + command text combination.
        /// </summary>
        public int QueryId { get; set; }

        public string Host { get; set; }

        public string Database { get; set; }

        public string CommandText { get; set; }

        public string WildcardedCommandText { get; set; }

        /// <summary>
        /// Used internally to resolve the source of a query call back to the profiled method that
        /// triggered it.  Concurrent instances of methods querying the same way throw off the usual
        /// sequence heuristic used for this purpose...
        /// </summary>
        public int OriginatingCallId { get; set; }
    }
}
