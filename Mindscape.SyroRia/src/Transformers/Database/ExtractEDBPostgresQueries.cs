/*
 * Sends calls on EDBCommand, with the edbpostgres provider name and both class names, to the
 * shared TransformInternal of DatabaseProviderBase. Connection strings are parsed by
 * EDBExtractConnectionString rather than the general parser.
 */
using Mindscape.SyroRia.Transformers.Base;
using Mindscape.SyroRia.Transformers.ConnectionString;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Database
{
	/// <summary>
	/// Turns EnterpriseDB Postgres command executions into queries.
	/// </summary>
	public class ExtractEDBPostgresQueries : DatabaseProviderBase, ITraceTransformer
	{
		internal const string ProviderName = "edbpostgres";
		internal const string CommandClassName = "EnterpriseDB.EDBClient.EDBCommand";
		internal const string ConnectionClassName = "EnterpriseDB.EDBClient.EDBConnection";

		public ExtractEDBPostgresQueries() : base(EDBExtractConnectionString.Instance)
		{
		}

		public bool Handles(MethodPair method)
		{
			// Matching is by class alone, so every method called on an EDBCommand reaches
			// Transform.
			return method.MethodInfo.ClassName == CommandClassName;
		}

		public void Transform(MethodPair method, TransformerContext context)
		{
			TransformInternal(method, context, ProviderName, CommandClassName, ConnectionClassName);
		}
	}
}
