/*
 * Debug endpoint for /trace/dump. It finds the active trace entry whose key matches the id query
 * parameter and returns each of that entry's current traces as indented JSON, each under a
 * numbered header. A missing id or a key that matches nothing gives a plain text message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Converters;
using Mindscape.SyroRia.Trace;
using Newtonsoft.Json;

namespace Mindscape.SyroRia.Services.DebugModules
{
    public class DumpTrace : DebugModuleBase, IDebugModule
    {
        private const string ID_KEY = "id";

        public bool Handles(Uri uri)
        {
            // The path comparison ignores case and the query string plays no part in matching.
            return uri.AbsolutePath.ToLowerInvariant() == "/trace/dump";
        }

        public string Handle(Uri uri, DebugContext context)
        {
            var queryParams = GetQueryComponents(uri);

            if (!queryParams.ContainsKey(ID_KEY))
                return "Missing id parameter";

            var requestedKey = queryParams[ID_KEY];

            foreach (var kvp in context.TraceManager.ActiveTraces)
            {
                // Keys are compared as text, so id must equal the key's ToString form exactly:
                // "42" matches key 42 but "042" does not.
                if (kvp.Key.ToString() == requestedKey)
                {
                    var result = new StringBuilder();

                    // Copying CurrentTraces into a list gives a fixed count and indexing for the
                    // numbered headers.
                    var allTraces = new List<ITraceDetails>(kvp.Value.CurrentTraces);

                    for (var i = 0; i < allTraces.Count; i++)
                    {
                        var trace = allTraces[i];

                        var bundle = new DetailsBundle(trace);

                        // The header reads, for example, "Trace (1 of 3): " followed by the
                        // trace's key.
                        result.AppendLine(string.Format("Trace ({0} of {1}): {2}", i + 1, allTraces.Count, trace.Key));
                        result.AppendLine();

                        result.AppendLine(JsonConvert.SerializeObject(BundleConverter.Convert(bundle), Formatting.Indented));

                        result.AppendLine();
                        result.AppendLine();
                    }

                    return result.ToString();
                }
            }

            return "No trace matching the key [" + requestedKey + "] was found";
        }
    }
}
