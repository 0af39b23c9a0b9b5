/*
 * A profiled call recording a thrown exception, with instance, exception and correlation ids.
 */
namespace Mindscape.Elrolix.APM.Messages.Binary
{
    public class ProfiledExceptionCall : ProfiledCall, IProfiledCallWithInstanceId
    {
        public ulong InstanceId { get; set; }

        public int ExceptionId { get; set; }

        public string CorrelationId { get; set; }
    }
}
