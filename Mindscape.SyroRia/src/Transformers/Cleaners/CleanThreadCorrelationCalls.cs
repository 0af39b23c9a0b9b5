/*
 * Removes threading and async state-machine frames from a trace; Handles applies two independent
 * tests.
 */
using Mindscape.SyroRia.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Cleaners
{
    public class CleanThreadCorrelationCalls : AspNetCoreBase, ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            // System.Threading frames are dropped only when they have a parent, so root frames
            // with ParentId 0 stay, and so does any method named Sleep.
            if (method.MethodInfo.ClassName.StartsWith("System.Threading.")
                && method.MethodInfo.MethodName != "Sleep" 
                && method.Call.ParentId > 0)
            {
                return true;
            }

            // The IIS HandleRequest state machine is excluded so the IIS request entry point
            // survives this cleaner.
            if (method.IsAsyncStateMachineAttributeMethod(false)
                && method.IsSystem()
                && method.MethodInfo.MethodName != AspNetCoreIISEntryPointMethodName)
            {
                return true;
            }

            return false;
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            context.Trace.Remove(method.Call);
        }
    }
}
