/*
 * Sets a call source on calls to System. and Microsoft.AspNetCore. classes. Console calls are
 * marked as waiting for user input, Thread calls as waiting for synchronization, and all others as
 * system work.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.System
{
    using global::System;

    /// <summary>
    /// Sets the call source for calls on framework classes.
    /// </summary>
    public class DotNet : ITraceTransformer
    {
        internal const string DotNetSystemPrefix = "System.";
        internal const string AspDotNetCorePrefix = "Microsoft.AspNetCore.";

        internal const string ConsoleClassName = "System.Console";
        internal const string ThreadClassName = "System.Threading.Thread";
 
        public bool Handles(MethodPair method)
        {
            // Ordinal, case-sensitive prefixes that include the trailing dot, so a class name must
            // have a namespace part after "System" or "Microsoft.AspNetCore".
            return method.MethodInfo.ClassName.StartsWith(DotNetSystemPrefix, StringComparison.Ordinal) ||
                   method.MethodInfo.ClassName.StartsWith(AspDotNetCorePrefix, StringComparison.Ordinal);
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            // Class names are compared exactly, so other threading types such as those in
            // System.Threading.Tasks fall through to the System source.
            if (method.MethodInfo.ClassName == ConsoleClassName)
            {
                method.Call.Source = MethodCallSource.WaitForUserInput;
            }
            else if (method.MethodInfo.ClassName == ThreadClassName)
            {
                method.Call.Source = MethodCallSource.WaitForSyncronization;
            }
            else
            {
                method.Call.Source = MethodCallSource.System;
            }
        }
    }
}
