/*
 * Finds the connection string behind a profiled database command and hands it to
 * ConnectionStringParser to fill in every query info. Candidate calls are the command class's
 * constructor or Connection setter with arguments. From each one it reads the connection's
 * instance id. It then asks the context for that instance's constructor or ConnectionString setter
 * and parses the first value of its first argument. Only the first connection string found is
 * used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.SyroRia.Utils;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.ConnectionString
{
  internal class EDBExtractConnectionString : IExtractConnectionString
  {
    public static readonly EDBExtractConnectionString Instance = new();
		
    public void ProcessConnectionString(IEnumerable<MethodPair> callsByInstanceId, List<ProfiledQueryInfo> allQueryInfos, 
      TransformerContext context, string commandClassName, string connectionClassName)
    {
      MethodPair createCommand;
      
      foreach (var createConnection in callsByInstanceId.Where(c => c.MethodInfo.ClassName == commandClassName
          && (c.MethodInfo.MethodName == ".ctor" || c.MethodInfo.MethodName == "set_Connection")
          && c.Call.Arguments?.Count > 0))
      {
        ulong connectionId = 0;
        
        // Set the reference to the connection instanceid, for the next time we find a MethodPair belonging to that instanceid
        // in order to get the connection string information.
        foreach (var v in createConnection.Call.Arguments)
        {
          if (v != null && (v.Name == "connection" || v.Name == "value"))
          {
            // A single long value is taken as the id; otherwise the first int value is cast, so
            // Values {42L} gives 42.
            connectionId = (ulong) (v.Values.OfType<long>().Count() == 1
              ? v.Values.OfType<long>().First()
              : v.Values.OfType<int>().First());
          }

          // Stopping at the first non-zero id means a later matching argument cannot overwrite it.
          if (connectionId > 0)
            break;
        }

        // A zero id means no usable connection argument was found, so this candidate is skipped.
        if (connectionId == 0)
          continue;
        
        // Get the instanceid of the connection and use that for the connection string later.
        createCommand = context.GetByInstanceId(connectionId)?
          .FirstOrDefault(c => c.MethodInfo.ClassName == connectionClassName && (c.MethodInfo.MethodName == "set_ConnectionString" || c.MethodInfo.MethodName == ".ctor")
                                                                             && c.Call.Arguments?.Count > 0
                                                                             && c.Call.Arguments[0].Values.Count > 0);

        if (createCommand is not null)
        {
          ConnectionStringParser.Instance.ParseConnectionString(allQueryInfos, createCommand.Call.Arguments[0].Values[0].ToString());
          // Returning here ends the whole scan, so later command calls are never parsed.
          return;
        }
      }
    }
  }
}
