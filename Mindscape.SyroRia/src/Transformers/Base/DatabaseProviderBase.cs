/*
 * Turns ADO.NET calls made on one command instance into query records. Every call sharing the
 * command's InstanceId is gathered, and a ProfiledQueryInfo is added for each constructor or
 * CommandText setter whose first argument is not null. The connection string extractor then fills
 * those queries. Next, each execute call gets a ProfiledQueryCall linked to the latest query set
 * before it. Finally the execute calls are removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.SyroRia.Transformers.ConnectionString;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Base
{
	/// <summary>
	/// Used as a base for instrumenting ADO.NET-based database calls.
	/// Each database implementation needs to supply its own strategy for extracting 
	/// connection string info from SQL commands/connections.
	/// </summary>
	public abstract class DatabaseProviderBase
	{
		private readonly IExtractConnectionString _extractConnString;

		/// <summary>
		/// Creates a new instance.
		/// </summary>
		public DatabaseProviderBase(IExtractConnectionString extractConnectionString)
		{
			_extractConnString = extractConnectionString;
		}

		/// <summary>
		/// Modifies method call details to add database related query details.
		/// </summary>
		protected void TransformInternal(
			MethodPair method, TransformerContext context, string providerName, string commandClassName, string connectionClassName)
		{
			// Calls are grouped by instance id, so only calls on the same command object take
			// part.
			var allMethods = context.GetByInstanceId(method.Call.InstanceId);
			if (allMethods == null || method.Call.Arguments == null)
			{
				return;
			}

			// Frames already marked Removed are left out, so execute calls processed before are
			// not counted again.
			var executeCallsOnSameCommand =
				allMethods
					.Where(c =>
						c.MethodInfo.ClassName == commandClassName && 
						!c.Call.Removed &&
						(c.MethodInfo.MethodName == "ExecuteReader" || 
						 c.MethodInfo.MethodName == "ExecuteScalar" || 
						 c.MethodInfo.MethodName == "ExecuteNonQuery" || 
						 c.MethodInfo.MethodName == "ExecuteDbDataReader" ||
						 c.MethodInfo.MethodName == "ExecuteReaderAsync" ||
						 c.MethodInfo.MethodName == "ExecuteNonQueryAsync"))
					.ToList();

			// A command whose text is set but never executed adds no queries.
			if (executeCallsOnSameCommand.Count == 0)
			{
				return;
			}

			// The constructor counts as a text setter because its first argument is read as the
			// command text.
			var setCommandTextMethods = allMethods.Where(c =>
				(c.MethodInfo.MethodName == ".ctor" ||
				 c.MethodInfo.MethodName == "set_CommandText") &&
				c.Call.Arguments?.Count > 0 &&
				c.Call.Arguments[0].Type != VariableType.VT_NULLSTRING && c.Call.Arguments[0].Type != VariableType.VT_NULLOBJECT);

			var foundQueries = new List<ProfiledQueryInfo>();

			foreach (var cmdMethod in setCommandTextMethods)
			{
				var query = new ProfiledQueryInfo
				{
					Provider = providerName,
					CommandText =
						cmdMethod.Call.Arguments.FirstOrDefault()?.Values.FirstOrDefault()?.ToString(),
					OriginatingCallId = cmdMethod.Call.Id,
				};

				context.Trace.Add(query);
				foundQueries.Add(query);
			}

			// The extractor receives the queries after they have already been added to the trace.
			_extractConnString.ProcessConnectionString(allMethods, foundQueries, context,
				commandClassName, connectionClassName);

			foreach (var executionFrame in executeCallsOnSameCommand)
			{
				// Ignore ExecuteDbDataReaders which are wrapped in calls to Execute***

				if (executionFrame.MethodInfo.MethodName == "ExecuteDbDataReader")
				{
					// A DbDataReader that is wrapped by ExecuteScalar or ExecuteNonQuery is
					// skipped, because the parent execute call is in the list itself.
					var parent = context.GetById(executionFrame.Call.ParentId);
					if (parent != null && (parent.MethodInfo.MethodName == "ExecuteScalar" || parent.MethodInfo.MethodName == "ExecuteNonQuery"))
					{
						continue;
					}
				}

				// For example, if the text is set at call ids 10 and 20, an execute call with id
				// 25 uses the query from 20 and one with id 15 uses the query from 10.
				var executedQuery = foundQueries
					.Where(q => q.OriginatingCallId < executionFrame.Call.Id)
					.OrderByDescending(q => q.OriginatingCallId)
					.FirstOrDefault();
				if (executedQuery != null)
				{
					// The query call takes the execute frame's parent, timestamp and duration, so
					// it stands in for the removed execute call.
					var call = new ProfiledQueryCall
					{
						QueryId = executedQuery.QueryId,
						ParentId = executionFrame.Call.ParentId,
						Timestamp = executionFrame.Call.Timestamp,
						Duration = executionFrame.Call.Duration
					};

					context.Trace.Add(call);
				}
			}

			// Delete the original command invocations so they don't show up in the trace
			executeCallsOnSameCommand.ForEach(f => context.Trace.Remove(f.Call));
		}
	}
}
