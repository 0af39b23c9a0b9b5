/*
 * Hands every call on MySqlCommand to the shared TransformInternal, with the mysql provider name,
 * the command and connection class names, and the general connection string parser used for SQL
 * Server.
 */
using Mindscape.SyroRia.Transformers.Base;
using Mindscape.SyroRia.Transformers.ConnectionString;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Database
{
	/// <summary>
	/// Turns MySQL command executions into queries.
	/// </summary>
	public class ExtractMySqlQueries : DatabaseProviderBase, ITraceTransformer
	{
		internal const string ProviderName = "mysql";
		internal const string CommandClassName = "MySql.Data.MySqlClient.MySqlCommand";
		internal const string ConnectionClassName = "MySql.Data.MySqlClient.MySqlConnection";

		public ExtractMySqlQueries() : base(ExtractConnectionString.Instance)
		{
		}

		public bool Handles(MethodPair method)
		{
			// Any method of the command class passes this test, because the method name is not
			// checked here.
			return method.MethodInfo.ClassName == CommandClassName;
		}

		public void Transform(MethodPair method, TransformerContext context)
		{
			TransformInternal(method, context, ProviderName, CommandClassName, ConnectionClassName);
		}
	}
}
