/*
 * Base class for debug endpoints that turns a request URI's query string into a dictionary from
 * parameter name to value.
 */
using System;
using System.Collections.Generic;

namespace Mindscape.SyroRia.Services.DebugModules
{
    public abstract class DebugModuleBase
    {
        protected Dictionary<string, string> GetQueryComponents(Uri uri)
        {
            var result = new Dictionary<string, string>();

            if (string.IsNullOrEmpty(uri.Query))
                return result;

            // Uri.Query starts with '?', which is stripped from the first name. Values are not
            // URL-decoded, and anything after a second '=' is dropped. For example,
            // "?id=5&verbose" gives id -> "5" and verbose -> "". A repeated name makes Add throw.
            foreach (var item in uri.Query.Split('&'))
            {
                var components = item.Split('=');
                if (components[0].StartsWith("?"))
                    components[0] = components[0].Substring(1);

                if (components.Length == 1)
                {
                    result.Add(components[0], string.Empty);
                }
                else
                {
                    result.Add(components[0], components[1]);
                }
            }

            return result;
        }
    }
}
