/*
 * Debug endpoint for /traces/list. It returns indented JSON with one summary per active trace
 * entry, giving its key, runtime type name, active and total thread counts, and the details of
 * each thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.SyroRia.Trace;
using Newtonsoft.Json;

namespace Mindscape.SyroRia.Services.DebugModules
{
    public class ListActiveTraces : IDebugModule
    {
        public bool Handles(Uri uri)
        {
            return uri.AbsolutePath.ToLowerInvariant() == "/traces/list";
        }

        public string Handle(Uri uri, DebugContext context)
        {
            var traceSummaries = new List<ActiveTraceEntry>();

            foreach (var kvp in context.TraceManager.ActiveTraces)
            {
                var activeTrace = kvp.Value;
                traceSummaries.Add(new ActiveTraceEntry()
                                       {
                                           Key = kvp.Key,
                                           Type = kvp.Value.GetType().Name,
                                           ActiveThreadCount = activeTrace.Threads.Where(t => t != null).Count(t => !t.Finalized),
                                           TotalThreadCount = activeTrace.Threads.Where(t => t != null).Count(),
                                           Threads = activeTrace.Threads.Where(t => t != null).Select(t => new ActiveTraceThreadDetails(t)).ToList()
                                       });
            }

            return JsonConvert.SerializeObject(traceSummaries, Formatting.Indented);
        }
    }
}
