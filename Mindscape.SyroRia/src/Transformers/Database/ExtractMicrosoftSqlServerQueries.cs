/*
 * Sends calls on System.Data.SqlClient.SqlCommand to DatabaseProviderBase.TransformInternal, with
 * the sqlserver provider name, its class names and the general ExtractConnectionString parser.
 */
using Mindscape.SyroRia.Transformers.Base;
using Mindscape.SyroRia.Transformers.ConnectionString;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Database
{
	/// <summary>
	/// Turns SQL Server command executions into queries.
	/// </summary>
	public class ExtractMicrosoftSqlServerQueries : DatabaseProviderBase, ITraceTransformer
	{
		internal const string ProviderName = "sqlserver";
		internal const string CommandClassName = "System.Data.SqlClient.SqlCommand";
		internal const string ConnectionClassName = "System.Data.SqlClient.SqlConnection";

		public ExtractMicrosoftSqlServerQueries() : base(ExtractConnectionString.Instance)
		{
		}

		public bool Handles(MethodPair method)
		{
			// Only the System.Data.SqlClient class is matched. A command from another SQL client
			// namespace has a different full name and is not handled here.
			return method.MethodInfo.ClassName == CommandClassName;
		}

		public void Transform(MethodPair method, TransformerContext context)
		{
			TransformInternal(method, context, ProviderName, CommandClassName, ConnectionClassName);
		}
	}
}
