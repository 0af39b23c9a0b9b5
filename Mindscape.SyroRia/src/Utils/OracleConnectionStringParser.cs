using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Utils
{
    /// <summary>
    /// Reads host and database name from an Oracle connection string and stamps them onto every
    /// query info in the list.
    /// </summary>
    public class OracleConnectionStringParser : ConnectionStringParser // https://docs.oracle.com/database/121/NETAG/featOraCommand.htm#sthref900
    {
        public static readonly ConnectionStringParser Instance = new OracleConnectionStringParser();

        public override void ParseConnectionString(List<ProfiledQueryInfo> queryInfo, string connectionString)
        {
            if (!string.IsNullOrEmpty(connectionString))
            {
                // Segments with no "=" are ignored, and a value may itself contain "=", which is
                // why the split below stops at two parts.
                var segments = connectionString.Split(new [] { ";" }, StringSplitOptions.None);
                foreach (var segment in segments)
                {
                    var parts = segment.Split(new [] { "=" }, 2, StringSplitOptions.None);
                    if (parts.Length == 2)
                    {
                        // Keys are lowercased so matching ignores case, but values keep their case
                        // and surrounding spaces.
                        ProcessConnectionStringSegment(queryInfo, parts[0].ToLowerInvariant(), parts[1]);
                    }
                }
            }
        }

        public override void ProcessConnectionStringSegment(List<ProfiledQueryInfo> queryInfo, string key, string value)
        {
            if (key == "data source")
            {
                string database;
                string host = null;

                // A value containing "=" is treated as a descriptor such as
                // "(DESCRIPTION=(ADDRESS=(HOST=h))(CONNECT_DATA=(SERVICE_NAME=s)))"; otherwise the
                // whole value is taken as the database name.
                if (value.Contains("="))
                {
                    host = ExtractField(value, "host");
                    // SERVICE_NAME wins over SID when both are present.
                    database = ExtractField(value, "service_name") ?? ExtractField(value, "sid");
                }
                else
                {
                    database = value;
                }

                // Fields that are empty or not found leave existing Host and Database values
                // untouched.
                if (!string.IsNullOrEmpty(host))
                {
                    queryInfo.ForEach(q => q.Host = host);
                }

                if (!string.IsNullOrEmpty(database))
                {
                    queryInfo.ForEach(q => q.Database = database);
                }
            }
        }

        // Note: This is a sort of best-effort implementation, without a parser will cover the common use cases for oracle.
        public string ExtractField(string text, string key)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            // If string has parentheses
            if (text[0] == '(')
            {
                // Splits a parenthesised list into top-level groups and searches each in turn,
                // returning the first match in text order.
                var parenDepth = 0;
                var frame = 1;

                // Loop through the whole string
                for (var i = 0; i < text.Length; i++)
                {
                    if (text[i] == '(')
                    {
                        // A group opened outside any other starts the frame just inside its "(",
                        // so whitespace between groups is skipped.
                        if (parenDepth == 0)
                        {
                            frame = i + 1;
                        }

                        parenDepth++;
                    }
                    else if (text[i] == ')')
                    {
                        parenDepth--;
                    }

                    // At the ")" that closes a group outside of any nested parentheses
                    if (parenDepth == 0 && text[i] == ')')
                    {
                        // Recurse with just the characters from the frame to the current point,
                        // exclusive of the wrapping parentheses
                        var found = ExtractField(text.Substring(frame, i - frame), key);

                        // If found, return it. 
                        if (found != null)
                        {
                            // For "(A=1) (B=2)", the first group "A=1" is searched with frame 1,
                            // then frame moves to 7, just inside the next "(", for "B=2".
                            return found;
                        }
                    }
                }

                // Matching key not found, so return null
                return null;
            }

            // If string has an equals (should by that point)
            if (text.Contains("="))
            {
                // Find key
                var startKey = 0;
                // Scans to the first "=", so the key is everything before it, trimmed and
                // lowercased, while the value is the rest including nested groups.
                var endKey = 0;

                // Terminates because Contains("=") guarantees an "=" exists.
                for (; text[endKey] != '='; endKey++) { }

                // Get the current key
                var currentKey = text.Substring(startKey, endKey - startKey).ToLowerInvariant().Trim();

                // Get the value
                var possibleValue = text.Substring(endKey + 1, text.Length - endKey - 1);

                // If current key is matched, return the value
                if (currentKey == key)
                {
                    // The value is returned as found, untrimmed; keys are compared lowercased, so
                    // the key argument must be lowercase to match.
                    return possibleValue;
                }

                // Otherwise recurse, sans the leading key=
                return ExtractField(possibleValue, key);
            }

            // Text without "=" or "(" holds no field.
            return null;
        }
    }
}
