/*
 * Splits a connection string on ';' into key=value pairs and copies host and database values onto
 * every ProfiledQueryInfo in the list. ParseConnectionString lowercases each key and hands it to
 * ProcessConnectionStringSegment, which matches the known aliases.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Utils
{
    public class ConnectionStringParser
    {
        public static ConnectionStringParser Instance = new ConnectionStringParser();

        public virtual void ParseConnectionString(List<ProfiledQueryInfo> queryInfo, string connectionString)
        {
            if (!string.IsNullOrEmpty(connectionString))
            {
                var connectionStringPairs = connectionString.Split(';');
                foreach (var pair in connectionStringPairs)
                {
                    var values = pair.Split('=');
                    // Segments with no '=' or with more than one are skipped, and keys are not
                    // trimmed. For example "Server=db1" gives key "server" and value "db1", but
                    // "a=b=c" splits into three parts and is ignored.
                    if (values.Length == 2)
                    {
                        ProcessConnectionStringSegment(queryInfo, values[0].ToLowerInvariant(), values[1]);
                    }
                }
            }
        }

        public virtual void ProcessConnectionStringSegment(List<ProfiledQueryInfo> queryInfo, string key, string value)
        {
            if (key == null) return;
            switch (key)
            {
                case "host":
                case "server":
                case "data source":
                    // A later alias overwrites an earlier one, so when both Server and Data Source
                    // appear, the last one wins.
                    queryInfo.ForEach(q => q.Host = value);
                    break;
                case "database":
                case "initial catalog":
                    queryInfo.ForEach(q => q.Database = value);
                    break;
            }
        }
    }
}
