/*
 * Groups one primary trace with the traces of other threads under a single string id and an
 * optional API key. When no id is given, the id is a new Guid in format "N", which is 32 hex
 * digits with no hyphens. The parameterless constructor leaves every property null.
 */
using System;

namespace Mindscape.Elrolix.APM.Messages
{
    public class TraceBundle
    {
        public TraceBundle()
        {
        }

        public TraceBundle(TraceMessage primaryTrace, TraceMessage[] threadTraces)
            : this(Guid.NewGuid().ToString("N"), primaryTrace, threadTraces)
        {
        }

        public TraceBundle(string id, TraceMessage primaryTrace, TraceMessage[] threadTraces)
        {
            Id = id;
            PrimaryTrace = primaryTrace;
            ThreadTraces = threadTraces;
        }

        public string Id { get; set; }
        public string ApiKey { get; set; }
        public TraceMessage PrimaryTrace { get; set; }
        public TraceMessage[] ThreadTraces { get; set; }
    }
}
