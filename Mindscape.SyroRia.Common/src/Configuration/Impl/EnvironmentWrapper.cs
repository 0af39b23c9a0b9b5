/*
 * Returns the current process's environment variables from System.Environment each time it is
 * called.
 */
using System;
using System.Collections;

namespace Mindscape.SyroRia.Common.Configuration.Impl
{
    public class EnvironmentWrapper : IEnvironment
    {
        public IDictionary GetEnvironmentVariables()
        {
            return Environment.GetEnvironmentVariables();
        }
    }
}
