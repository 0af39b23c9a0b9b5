/*
 * Debug endpoint for /processes. It folds the active trace entries into one record per process id,
 * listing that process's trace keys, summing its thread counts and attaching the methods cached
 * for it, and returns them as indented JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.SyroRia.Trace;
using Newtonsoft.Json;

namespace Mindscape.SyroRia.Services.DebugModules
{
    public class ListTrackedProcesses : IDebugModule
    {
        public bool Handles(Uri uri)
        {
            return uri.AbsolutePath.ToLowerInvariant() == "/processes";
        }

        public string Handle(Uri uri, DebugContext context)
        {
            var processDetails = new List<ActiveTraceProcessDetails>();

            foreach (var kvp in context.TraceManager.ActiveTraces)
            {
                // Each process id is added only once, so at most one record can match and
                // SingleOrDefault does not throw here.
                var details = processDetails.SingleOrDefault(r => r.ProcessId == kvp.Value.ProcessId);
                if (details == null)
                {
                    details = new ActiveTraceProcessDetails()
                                  {
                                      ProcessId = kvp.Value.ProcessId
                                  };

                    // Known methods are read once, when the process is first seen. A process with
                    // no method cache gets an empty list.
                    details.KnownMethods = (context.TraceManager.MethodCaches.ContainsKey(kvp.Value.ProcessId))
                                               ? context.TraceManager.MethodCaches[kvp.Value.ProcessId].MethodCache.GetAll()
                                               : new List<Mindscape.Elrolix.APM.Messages.Binary.ProfiledMethodInfo>();

                    processDetails.Add(details);
                }

                details.ActiveBuilders.Add(kvp.Key);
                // Counts add up across every trace of the same process: two traces with 2 and 3
                // non-null threads give a total of 5.
                details.ActiveThreadCount += kvp.Value.Threads.Where(t => t != null).Count(t => !t.Finalized);
                details.TotalThreadCount += kvp.Value.Threads.Where(t => t != null).Count();
            }

            return JsonConvert.SerializeObject(processDetails, Formatting.Indented);
        }
    }
}
