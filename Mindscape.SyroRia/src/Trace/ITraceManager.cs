/*
 * Runs trace management through Execute. It exposes active trace builders keyed by a long and
 * process contexts keyed by an int. DebugDump takes a folder path and returns a string. Counters
 * report traces and commands processed, rejected or discarded.
 */
using System.Collections.Generic;
using Mindscape.SyroRia.Trace.Context;

namespace Mindscape.SyroRia.Trace
{
    public interface ITraceManager
    {
        void Execute();

        Dictionary<long, ITraceBuilder> ActiveTraces { get; }

        Dictionary<int, ProcessContext> MethodCaches { get; }

        string DebugDump(string dumpFolderPath);

        long TracesProcessed { get; }
        long CommandsParsed { get; }
        long CommandsApplied { get; }
        long CommandsRejectedTraceBuilderLimit { get; }

        long TracesDiscardedAsProfilerSampled { get; }
        long TracesDiscardedByFilter { get; }
        long TracesDiscardedAsTerminated { get; }
    }
}
