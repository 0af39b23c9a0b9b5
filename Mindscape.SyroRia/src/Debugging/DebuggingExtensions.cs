/*
 * Renders a trace's profiled method calls as newline-joined lines of the form id:Class.Method,
 * looking up each function id through the trace. Other call types are skipped, and an id with no
 * method info gives "not found".
 */
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;


namespace Mindscape.SyroRia.Debugging
{
    public static class DebuggingExtensions
    {
        public static string ToDebugString(this ITraceDetails trace)
        {
            var methods = trace.Calls.OfType<ProfiledMethodCall>()
                .Select(x => new { id= x.Id, method = trace.FindMethodInfo(x.FunctionId)}).Select(x=>x.method!=null?$"{x.id}:{x.method.ClassName}.{x.method.MethodName}" : "not found");

            return string.Join("\n",methods);
        }
    }
}
