/*
 * Data holder pairing an exception instance id, class name and correlation id with its trace.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.PostProcess
{
    public class ExceptionDeliveryPoint
    {
        public ulong ExceptionInstanceId { get; set; }
        public string ClassName { get; set; }
        public string CorrelationId { get; set; }
        public ITraceDetails Trace { get; set; }
    }
}
