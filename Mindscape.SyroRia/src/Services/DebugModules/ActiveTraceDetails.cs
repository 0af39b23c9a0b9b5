/*
 * Data holders serialized to JSON by the debug endpoints to describe tracked processes, active
 * trace entries and their threads. A thread entry built from a TraceDetails copies its ids and
 * call count and turns the entry point into "Class::Method" text by looking it up in that same
 * trace's method list.
 */
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Services.DebugModules
{
    public class ActiveTraceProcessDetails
    {
        public ActiveTraceProcessDetails()
        {
            // Only ActiveBuilders is created here, so callers can add to it at once; KnownMethods
            // stays null until it is assigned.
            ActiveBuilders = new List<long>();
        }

        public int ProcessId { get; set; }
        public int ActiveThreadCount { get; set; }
        public int TotalThreadCount { get; set; }

        public List<long> ActiveBuilders { get; set; }
        public List<ProfiledMethodInfo> KnownMethods { get; set; }
    }

    public class ActiveTraceEntry
    {
        public long Key { get; set; }
        public string Type { get; set; }
        public int ActiveThreadCount { get; set; }
        public int TotalThreadCount { get; set; }
        public List<ActiveTraceThreadDetails> Threads { get; set; }
    }

    public class ActiveTraceThreadDetails
    {
        public ActiveTraceThreadDetails()
        {
        }

        public ActiveTraceThreadDetails(TraceDetails trace)
        {
            ThreadId = trace.ThreadId;
            SequenceNo = trace.SequenceNo;
            // A missing entry point shows as "<null>" and does not fail the conversion.
            Entrypoint = trace.EntryPoint == null ? "<null>" : ResolveMethod(trace, trace.EntryPoint);
            CallCount = trace.Calls.Count;
        }

        private string ResolveMethod(TraceDetails trace, ProfiledMethodCall call)
        {
            // A zero or negative function id is reported as invalid without searching the method
            // list.
            if (call.FunctionId <= 0)
                return "Invalid function";

            // SingleOrDefault throws if two methods share this FunctionId. No match gives "Unknown
            // function", and a match with ClassName "Cart" and MethodName "Add" gives "Cart::Add".
            var method = trace.Methods.SingleOrDefault(m => m.FunctionId == call.FunctionId);
            if (method == null)
                return "Unknown function";

            return method.ClassName + "::" + method.MethodName;
        }

        public int ThreadId { get; set; }
        public int SequenceNo { get; set; }
        public string Entrypoint { get; set; }
        public int CallCount { get; set; }
    }
}
