/*
 * Strips the command and connection frames of five ADO.NET providers from a trace. Handles selects
 * calls by exact class name, and Transform removes each matched call with no further checks.
 */
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Cleaners
{
    public class CleanDatabaseFrames : ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            // Exact, case-sensitive matches only, so classes of the same driver under other names
            // are not caught. Each provider contributes its command class and its connection
            // class.
            return method.MethodInfo.ClassName == "Npgsql.NpgsqlCommand" ||
                   method.MethodInfo.ClassName == "Npgsql.NpgsqlConnection" ||

                   method.MethodInfo.ClassName == "MySql.Data.MySqlClient.MySqlCommand" ||
                   method.MethodInfo.ClassName == "MySql.Data.MySqlClient.MySqlConnection" ||

                   method.MethodInfo.ClassName == "System.Data.SqlClient.SqlCommand" ||
                   method.MethodInfo.ClassName == "System.Data.SqlClient.SqlConnection" ||

                   method.MethodInfo.ClassName == "EnterpriseDB.EDBClient.EDBCommand" ||
                   method.MethodInfo.ClassName == "EnterpriseDB.EDBClient.EDBConnection" ||

                   method.MethodInfo.ClassName == "Oracle.DataAccess.Client.OracleCommand" ||
                   method.MethodInfo.ClassName == "Oracle.DataAccess.Client.OracleConnection";
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            context.Trace.Remove(method.Call);
        }
    }
}
