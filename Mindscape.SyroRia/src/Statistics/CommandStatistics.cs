/*
 * Plain settable counters for commands parsed, applied, and rejected at the trace builder limit.
 */
namespace Mindscape.SyroRia.Statistics
{
    public class CommandStatistics
    {
        public long CommandsParsed { get; set; }
        public long CommandsApplied { get; set; }
        public long CommandsRejectedTraceBuilderLimit { get; set; }
    }
}
