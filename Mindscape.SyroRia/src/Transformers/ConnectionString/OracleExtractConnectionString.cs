/*
 * Oracle variant of connection string extraction. It first resolves the connection object's
 * instance id from the command's calls, then reads that connection's connection string and passes
 * it to the Oracle parser. The id comes from the first set_Connection call that has an argument,
 * or else from a constructor argument named conn. The string of a two-argument call is picked by
 * name.
 */
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.ConnectionString
{
    internal class OracleExtractConnectionString : IExtractConnectionString
    {
        public static readonly OracleExtractConnectionString Instance = new OracleExtractConnectionString();

        public void ProcessConnectionString(IEnumerable<MethodPair> callsByInstanceId, List<ProfiledQueryInfo> allQueryInfos, TransformerContext context, string commandClassName,
            string connectionClassName)
        {
            var connInstanceId = GetConnInstanceId(callsByInstanceId, allQueryInfos, context, commandClassName, connectionClassName);

            // Neither set_Connection nor a constructor gave an id, so nothing is parsed.
            if (connInstanceId == null)
            {
                return;
            }

            var connectionCalls = context.GetByInstanceId(connInstanceId.Value);
            var setConnStringCall = connectionCalls?.FirstOrDefault(c => c.MethodInfo.ClassName == connectionClassName
                                                                         && (c.MethodInfo.MethodName == "set_ConnectionString" || c.MethodInfo.MethodName == ".ctor")
                                                                         && c.Call.Arguments?.Count > 0
                                                                         && c.Call.Arguments[0].Values.Count > 0);

            if (setConnStringCall != null)
            {
                string connString;

                // With two arguments, the one named conn holds the connection string; otherwise
                // the first argument's first value is used. Either path can yield null, which is
                // still passed to the parser.
                if (setConnStringCall.Call.Arguments.Count == 2)
                {
                    connString = setConnStringCall.Call.Arguments.FirstOrDefault(arg => arg.Name == "conn")?.Values.FirstOrDefault()?.ToString();
                }
                else
                {
                    connString = setConnStringCall.Call.Arguments.FirstOrDefault()?.Values.FirstOrDefault()?.ToString();
                }
                Utils.OracleConnectionStringParser.Instance.ParseConnectionString(allQueryInfos, connString);
            }
        }

        private ulong? GetConnInstanceId(IEnumerable<MethodPair> callsByInstanceId, List<ProfiledQueryInfo> allQueryInfos, TransformerContext context, string commandClassName, string connectionClassName)
        {
            // Both queries are lazy and run only in the loops below, set_Connection first.
            var myConnCalls = callsByInstanceId
                .Where(c => c.MethodInfo.ClassName == commandClassName && c.MethodInfo.MethodName == "set_Connection");

            var myCmdDataCalls = callsByInstanceId
                .Where(c => c.MethodInfo.ClassName == commandClassName && c.MethodInfo.MethodName == ".ctor");

            foreach (var setConnCall in myConnCalls)
            {
                var variableInfo = setConnCall.Call.Arguments.FirstOrDefault();

                if (variableInfo != null)
                {
                    // Reads the id as a ulong when exactly one is present, otherwise as an int
                    // cast to ulong; the first set_Connection that has an argument decides the
                    // result.
                    if (variableInfo.Values.OfType<ulong>().Count() == 1)
                    {
                        return variableInfo.Values.OfType<ulong>().FirstOrDefault();
                    }
                    else
                    {
                        return (ulong)variableInfo.Values.OfType<int>().First();
                    }
                }
            }

            // set_Connection not found, trying .ctor
            foreach (var myCmdDataCall in myCmdDataCalls)
            {
                // Only the constructor argument named conn is used, so a constructor without it is
                // skipped.
                var variableInfo = myCmdDataCall.Call.Arguments.FirstOrDefault(arg => arg.Name == "conn");

                if (variableInfo != null)
                {
                    if (variableInfo.Values.OfType<ulong>().Count() == 1)
                    {
                        return variableInfo.Values.OfType<ulong>().FirstOrDefault();
                    }
                    else
                    {
                        return (ulong)variableInfo.Values.OfType<int>().First();
                    }
                }
            }

            // Null tells the caller that no connection id was found.
            return null;
        }
    }
}
