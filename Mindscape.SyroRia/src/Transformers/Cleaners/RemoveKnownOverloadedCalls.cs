/*
 * Removes the inner half of an overload chain for known database command methods. When such a
 * call's parent is the same method on the same object but with a different function id, the child
 * is dropped and the outer call kept. Constructors are listed too, so chained constructors
 * collapse the same way.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Cleaners
{
    public class RemoveKnownOverloadedCalls : ITraceTransformer
    {
        /// <summary>
        /// Keys are class, dot, method; constructors appear as "..ctor" because the method name
        /// itself is ".ctor".
        /// </summary>
        private static readonly HashSet<string> KnownActionableMethods = new HashSet<string>
        {
            "MySql.Data.MySqlClient.MySqlCommand.ExecuteReader",
            "MySql.Data.MySqlClient.MySqlCommand..ctor",

            "System.Data.SqlClient.SqlCommand.ExecuteReader",
            "System.Data.SqlClient.SqlCommand.ExecuteReaderAsync",
            "System.Data.SqlClient.SqlCommand..ctor",

            "Npgsql.NpgsqlCommand.ExecuteReader",
            "Npgsql.NpgsqlCommand..ctor",

            "EnterpriseDB.EDBClient.EDBCommand.ExecuteReader",
            "EnterpriseDB.EDBClient.EDBCommand..ctor",

            "Oracle.DataAccess.Client.OracleCommand.ExecuteReader",
            "Oracle.DataAccess.Client.OracleCommand..ctor"
        };

        public bool Handles(MethodPair method)
        {
            return KnownActionableMethods.Contains(method.MethodInfo.ClassName + "." + method.MethodInfo.MethodName);
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            // If no parent is found, the call is left as it is.
            var parent = context.GetById(method.Call.ParentId);

            if (parent != null &&
                parent.MethodInfo.ClassName == method.MethodInfo.ClassName &&
                parent.MethodInfo.MethodName == method.MethodInfo.MethodName &&
                parent.MethodInfo.FunctionId != method.MethodInfo.FunctionId &&
                parent.Call.InstanceId == method.Call.InstanceId)
            {
                // seems like a paired call we need to get rid of
                context.Trace.Remove(method.Call);
            }
        }
    }
}
