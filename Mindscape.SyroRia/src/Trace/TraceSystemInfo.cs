/*
 * Data holder for a trace's host name, application pool name and instance metadata.
 */
namespace Mindscape.SyroRia.Trace
{
    public class TraceSystemInfo
    {
        public string HostName { get; set; }
        public string ApplicationPoolName { get; set; }
        public InstanceMetadata InstanceMetadata { get; set; }
    }
}
