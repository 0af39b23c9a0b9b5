/*
 * Picks out traced calls made on Oracle.DataAccess's OracleCommand and passes them to the shared
 * DatabaseProviderBase routine. The routine is given the "oracle" provider name and the command
 * and connection class names below.
 */
using Mindscape.SyroRia.Transformers.Base;
using Mindscape.SyroRia.Transformers.ConnectionString;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Database
{
	/// <summary>
	/// Turns Oracle command executions into queries.
	/// </summary>
	public class ExtractOracleQueries : DatabaseProviderBase, ITraceTransformer
	{
		internal const string ProviderName = "oracle";
		internal const string CommandClassName = "Oracle.DataAccess.Client.OracleCommand";
		internal const string ConnectionClassName = "Oracle.DataAccess.Client.OracleConnection";

		/// <summary>
		/// Connection strings go through the Oracle-specific extractor, not the generic one the
		/// Postgres transformer passes.
		/// </summary>
		public ExtractOracleQueries() : base(OracleExtractConnectionString.Instance)
		{
		}

		public bool Handles(MethodPair method)
		{
			// An exact, case-sensitive name match, so a class derived from OracleCommand is not
			// handled here.
			return method.MethodInfo.ClassName == CommandClassName;
		}

		public void Transform(MethodPair method, TransformerContext context)
		{
			TransformInternal(method, context, ProviderName, CommandClassName, ConnectionClassName);
		}
	}
}
