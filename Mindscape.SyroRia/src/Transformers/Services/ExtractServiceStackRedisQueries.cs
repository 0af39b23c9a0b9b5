/*
 * Turns a traced ServiceStack Redis command call into a profiled query entry in the trace.
 * Transform gathers the calls recorded on the same client instance from this command onward and
 * stops before the next command. It times the query by the latest ReadLine in that window, then
 * replaces the command and that ReadLine with one query call. The host comes from a factory call
 * whose return value equals this client's instance id. ExtractCommandText joins the byte-array
 * parts of the first argument, as formatted by GetFormattedBytes, and caps the text length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mindscape.SyroRia.Transformers.Base;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.APM.Utilities;

namespace Mindscape.SyroRia.Transformers.Services
{
    public class ExtractServiceStackRedisQueries : RedisBase, ITraceTransformer
    {
        /// <summary>
        /// Selects calls whose class and method names equal the command names held by RedisBase.
        /// </summary>
        public bool Handles(MethodPair method)
        {
            return method.MethodInfo.ClassName == ServiceStackCommandClassName &&
                   method.MethodInfo.MethodName == ServiceStackCommandMethodName;
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            // An instance id of zero is skipped, and the call stays in the trace unchanged.
            if (method.Call.InstanceId == 0)
            {
                return;
            }

            var allMethods = context.GetByInstanceId(method.Call.InstanceId);
            if (allMethods == null)
            {
                return;
            }

            var methodIndex = allMethods.IndexOf(method);
            // Drops earlier calls so that the searches below start at this command.
            allMethods = allMethods.Skip(methodIndex).ToList();
            // Find the next command that happens after a new command has
            // been issued on the client. ServiceStack issues multiple read
            // requests if the line isn't available in the network buffer.
            var nextCommand = allMethods.Skip(1)
                .FirstOrDefault(c => c.MethodInfo.MethodName == ServiceStackCommandMethodName);
            if (nextCommand != null)
            {
                // Cuts the window just before the next command, so that command's reads are not
                // counted; for example, [cmd, ReadLine, ReadLine, cmd2] becomes the first three
                // calls.
                allMethods = allMethods.Take(allMethods.IndexOf(nextCommand)).ToList();
            }

            var query = new ProfiledQueryInfo
            {
                Provider = ProviderName,
                CommandText = ExtractCommandText(method.Call)
            };

            // If we couldn't parse the command then there is nothing
            // more to do here.
            if (string.IsNullOrEmpty(query.CommandText))
            {
                // An unparsable command leaves the trace untouched, because nothing has been added
                // or removed yet.
                return;
            }

            context.Trace.Add(query);

            // The ReadLine with the latest timestamp marks the end of the reply.
            var endMethod = allMethods.Where(c => c.MethodInfo.MethodName == "ReadLine")
                .OrderByDescending(c => c.Call.Timestamp)
                .FirstOrDefault();
            if (endMethod == null)
            {
                // With no ReadLine in the window, the command call alone gives the span.
                endMethod = method;
            }

            // Replace this call with the query
            var replacement = new ProfiledQueryCall
            {
                QueryId = query.QueryId,
                ParentId = method.Call.ParentId,
                Timestamp = method.Call.Timestamp,
                Duration = (endMethod.Call.Timestamp - method.Call.Timestamp) + endMethod.Call.Duration
            };
            // The duration runs from the command's start to the end of the last ReadLine; for
            // example, a command at 100 and a ReadLine at 130 lasting 5 give 35.
            context.Trace.Add(replacement);
            context.Trace.Remove(endMethod.Call);
            // The command is removed separately only when it is not the end call, so it is never
            // removed twice.
            if (method != endMethod)
            {
                context.Trace.Remove(method.Call);
            }

            // The factory call whose return value matches this client's instance id created the
            // client. Its return value may be recorded as an int or a long, so both are compared.
            // The first matching factory call is used when more than one matches.
            var clientsManager = context.GetByClassName(ServiceStackClientFactoryClassName)?.FirstOrDefault(
                c => c.MethodInfo.MethodName == ServiceStackClientFactoryMethodName &&
                     c.Call.ReturnValue != null &&
                     ((c.Call.ReturnValue.Type == VariableType.VT_INT32 && 
                       c.Call.ReturnValue.Values.OfType<int>().First() == (long)method.Call.InstanceId) ||
                       (c.Call.ReturnValue.Type == VariableType.VT_LONG &&
                       c.Call.ReturnValue.Values.OfType<long>().First() == (long)method.Call.InstanceId))
                     );

            // If the clients manager has no matching call, the cache client factory class is
            // searched with the same matching rule.
            var cacheClients = clientsManager ?? context.GetByClassName(ServiceStackCacheClientFactoryClassName)?.FirstOrDefault(
                c => c.MethodInfo.MethodName == ServiceStackClientFactoryMethodName &&
                     c.Call.ReturnValue != null &&
                     ((c.Call.ReturnValue.Type == VariableType.VT_INT32 &&
                       c.Call.ReturnValue.Values.OfType<int>().First() == (long)method.Call.InstanceId) ||
                       (c.Call.ReturnValue.Type == VariableType.VT_LONG &&
                       c.Call.ReturnValue.Values.OfType<long>().First() == (long)method.Call.InstanceId))
                     );

            if (cacheClients != null)
            {
                foreach (var argument in cacheClients.Call.Arguments)
                {
                    // Only an argument named "host" sets the host, and the database is then fixed
                    // at "0"; if several such arguments exist, the last one wins.
                    if (argument.Name == "host")
                    {
                        query.Host = argument.Values.First().ToString();
                        query.Database = "0";
                    }
                }
            }
        }
        
        private string ExtractCommandText(ProfiledMethodCall call)
        {
            // Returning null here makes Transform treat the command as unparsable.
            if (call == null || call.Arguments == null || call.Arguments.Count == 0)
            {
                return null;
            }

            var commandBuilder = new StringBuilder();
            var arguments = call.Arguments.First().Values.OfType<VariableInfo>().ToList();
            foreach (var commandPart in arguments)
            {
                // Only byte-array parts are written, and parts of any other type are skipped.
                if (commandPart.Type == VariableType.VT_ARRAY && commandPart.TypeArgument == VariableType.VT_BYTE)
                {
                    commandBuilder.Append(GetFormattedBytes(commandPart.Values.OfType<byte>().ToList()));
                    // A space follows every written part except the last entry of the list.
                    if (arguments.IndexOf(commandPart) < arguments.Count - 1)
                    {
                        commandBuilder.Append(" ");
                    }
                }
            }

            if (commandBuilder.Length > MaximumRedisQueryTextLength)
            {
                // For example, text 30 characters over the limit keeps the first
                // MaximumRedisQueryTextLength characters and ends with " (+ 30 more bytes)".
                return commandBuilder.ToString().Substring(0, MaximumRedisQueryTextLength) + " (+ " +
                       (commandBuilder.Length - MaximumRedisQueryTextLength) + " more bytes)";
            }
            
            return commandBuilder.ToString();
        }

        private string GetFormattedBytes(List<byte> bytes)
        {
            var commandBuilder = new StringBuilder();
            for (var i = 0; i < bytes.Count; i++)
            {
                commandBuilder.Append(ByteUtils.DecodeByte(bytes[i]));
                // Bytes that IsAsciiText accepts run together, while other bytes are separated by
                // ", ", with no separator after the final byte.
                if (!ByteUtils.IsAsciiText(bytes[i]) && i < bytes.Count - 1)
                {
                    commandBuilder.Append(", ");
                }
            }

            return commandBuilder.ToString();
        }
    }
}
