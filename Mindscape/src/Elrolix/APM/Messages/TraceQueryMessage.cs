/*
 * Describes one query with its provider, host, command text, a wildcarded form of that text and a
 * name-to-value map of parameters. The constructor creates the map, which can't be replaced from
 * outside. ShouldSerializeParameters makes Json.NET skip the map when it is empty.
 */
using System.Collections.Generic;

namespace Mindscape.Elrolix.APM.Messages
{
    public class TraceQueryMessage
    {
        public string Provider { get; set; }
        public int Id { get; set; }
        public string Host { get; set; }
        public string CommandText { get; set; }
        public string WildcardedCommandText { get; set; }
        public Dictionary<string, string> Parameters { get; private set; }

        public TraceQueryMessage()
        {
            Parameters = new Dictionary<string, string>();
        }

        public bool ShouldSerializeParameters()
        {
            return Parameters.Count > 0;
        }
    }
}
