/*
 * Finds the connection string behind a database command and hands it to the connection string
 * parser, which fills in the query infos. It scans one command object's calls for set_Connection
 * and reads the connection's instance id from the argument. It then searches that connection
 * object's calls for set_ConnectionString or a constructor whose first argument has a value.
 * Instance wraps the default parser.
 */
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.ConnectionString
{
    public class ExtractConnectionString : IExtractConnectionString
    {
        public static readonly ExtractConnectionString Instance = new ExtractConnectionString(Utils.ConnectionStringParser.Instance);
        private Utils.ConnectionStringParser _connectionStringParser;

        public ExtractConnectionString(Utils.ConnectionStringParser connectionStringParser)
        {
            _connectionStringParser = connectionStringParser;
        }

        public void ProcessConnectionString(IEnumerable<MethodPair> callsByInstanceId, List<ProfiledQueryInfo> allQueryInfos, TransformerContext context, string commandClassName, string connectionClassName)
        {
            var myConnCalls = callsByInstanceId
                .Where(c => c.MethodInfo.ClassName == commandClassName && c.MethodInfo.MethodName == "set_Connection" && c.Call.Arguments?.Count == 1);

            foreach (var setConnCall in myConnCalls)
            {
                ulong connInstanceId = 0;
                var variableInfo = setConnCall.Call.Arguments.FirstOrDefault();

                if (variableInfo != null)
                {
                    // The id is read as a long when exactly one long value is present, otherwise
                    // as an int; either way it is cast to ulong.
                    if (variableInfo.Values.OfType<long>().Count() == 1)
                    {
                        connInstanceId = (ulong)variableInfo.Values.OfType<long>().First();
                    }
                    else
                    {
                        connInstanceId = (ulong)variableInfo.Values.OfType<int>().First();
                    }
                }

                // An id of 0 means this call gave no connection, so the next set_Connection is
                // tried.
                if (connInstanceId != 0)
                {
                    var connectionCalls = context.GetByInstanceId(connInstanceId);
                    var setConnStringCall = connectionCalls?.FirstOrDefault(c => c.MethodInfo.ClassName == connectionClassName
                                                                                 && (c.MethodInfo.MethodName == "set_ConnectionString" || c.MethodInfo.MethodName == ".ctor")
                                                                                 && c.Call.Arguments?.Count > 0
                                                                                 && c.Call.Arguments[0].Values.Count > 0);

                    if (setConnStringCall != null)
                    {
                        _connectionStringParser.ParseConnectionString(allQueryInfos, setConnStringCall.Call.Arguments[0].Values[0].ToString());
                        // Stops at the first connection string parsed, so later set_Connection
                        // calls are ignored.
                        break;
                    }
                }
            }
        }
    }
}
