/*
 * Picks out traced calls made on Npgsql's NpgsqlCommand and passes them to the shared
 * DatabaseProviderBase routine. The routine is given the "postgresql" provider name and the
 * command and connection class names below.
 */
using Mindscape.SyroRia.Transformers.Base;
using Mindscape.SyroRia.Transformers.ConnectionString;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Database
{
	/// <summary>
	/// Turns PostgreSQL (Npgsql) command executions into queries.
	/// </summary>
	public class ExtractPostgresQueries : DatabaseProviderBase, ITraceTransformer
	{
		internal const string ProviderName = "postgresql";
		internal const string CommandClassName = "Npgsql.NpgsqlCommand";
		internal const string ConnectionClassName = "Npgsql.NpgsqlConnection";

		/// <summary>
		/// Uses the generic connection-string extractor, where the Oracle transformer passes its
		/// own.
		/// </summary>
		public ExtractPostgresQueries() : base(ExtractConnectionString.Instance)
		{
		}

		public bool Handles(MethodPair method)
		{
			// An exact, case-sensitive name match, so a class derived from NpgsqlCommand is not
			// handled here.
			return method.MethodInfo.ClassName == CommandClassName;
		}

		public void Transform(MethodPair method, TransformerContext context)
		{
			TransformInternal(method, context, ProviderName, CommandClassName, ConnectionClassName);
		}
	}
}
