/*
 * Pairs a profiled exception call with the trace it was recorded in.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.PostProcess
{
    public class ExceptionSite
    {
        public ProfiledExceptionCall Call { get; set; }
        public ITraceDetails Trace { get; set; }
    }
}
