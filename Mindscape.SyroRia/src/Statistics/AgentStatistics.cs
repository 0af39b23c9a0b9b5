/*
 * Bundles the four statistic groups an agent reports, each created once in the constructor and not
 * replaceable from outside. Refresh computes nothing itself; it raises RefreshRequested
 * synchronously with this instance as sender, and does nothing when no handler is attached.
 */
namespace Mindscape.SyroRia.Statistics
{
    using System;

    public class AgentStatistics
    {
        public AgentStatistics()
        {
            TraceStatistics = new TraceProcessingStatistics();
            ReceiverStatistics = new ReceiverStatistics();
            CommandStatistics = new CommandStatistics();
            QueueStatistics = new QueueStatistics();
        }

        public CommandStatistics CommandStatistics { get; private set; }

        public ReceiverStatistics ReceiverStatistics { get; private set; }

        public TraceProcessingStatistics TraceStatistics { get; private set; }
        public QueueStatistics QueueStatistics { get; private set; }

        public void Refresh()
        {
            RefreshRequested?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler RefreshRequested;
    }
}
