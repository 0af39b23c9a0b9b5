/*
 * Two settable counters, for packets received and bytes received.
 */
namespace Mindscape.SyroRia.Statistics
{
    public class ReceiverStatistics
    {
        public long PacketsReceived { get; set; }
        public long BytesReceived { get; set; }
    }
}
