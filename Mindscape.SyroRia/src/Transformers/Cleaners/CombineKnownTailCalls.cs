/*
 * Merges a tail call into the call that follows it when both are the same method on the same
 * instance but have different function ids, as overloads do. The caller chooses which methods
 * qualify by passing a set, such as one of the two public ones. The merge stretches the following
 * call back to this call's start and then removes this call.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Cleaners
{
    public class CombineKnownTailCalls : ITraceTransformer
    {
        /// <summary>
        /// Keys are the class name, a dot, then the method name, the same string that Handles
        /// builds.
        /// </summary>
        public static HashSet<string> PostProcessingKnownActionableMethods = new HashSet<string>
        {
            "MySql.Data.MySqlClient.MySqlCommand.ExecuteReader",

            "Npgsql.NpgsqlCommand.ExecuteReader",

            "System.Data.SqlClient.SqlCommand.ExecuteReader",
            "System.Data.SqlClient.SqlCommand.ExecuteReaderAsync",

            "EnterpriseDB.EDBClient.EDBCommand.ExecuteReader",

            "System.Threading.Thread.Sleep"
        };

        public static HashSet<string> ThreadDetectionKnownActionableMethods = new HashSet<string>
        {
            "System.Threading.Tasks.Task.Start",
        };

        private readonly HashSet<string> _knownActionableMethods;

        public CombineKnownTailCalls(HashSet<string> knownActionableMethods)
        {
            _knownActionableMethods = knownActionableMethods;
        }

        public bool Handles(MethodPair method)
        {
            return method.Call.IsTail && _knownActionableMethods.Contains(method.MethodInfo.ClassName + "." + method.MethodInfo.MethodName);
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            // Only the call whose Id is exactly one higher is checked, so the pair must be
            // adjacent in Id order.
            var tailMethodPair = context.GetById(method.Call.Id + 1);

            if (tailMethodPair != null &&
                tailMethodPair.MethodInfo.ClassName == method.MethodInfo.ClassName &&
                tailMethodPair.MethodInfo.MethodName == method.MethodInfo.MethodName &&
                tailMethodPair.MethodInfo.FunctionId != method.MethodInfo.FunctionId &&
                tailMethodPair.Call.InstanceId == method.Call.InstanceId)
            {
                // merge this method with the next as they appear to be the same overloaded method
                var newDuration = tailMethodPair.Call.Timestamp - method.Call.Timestamp + tailMethodPair.Call.Duration;

                tailMethodPair.Call.Timestamp = method.Call.Timestamp; // tail call only updates the timestamp
                tailMethodPair.Call.Duration = newDuration;
                
                context.Trace.Remove(method.Call);
            }
        }
    }
}
