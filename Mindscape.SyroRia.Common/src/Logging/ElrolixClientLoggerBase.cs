using System;
using System.Collections.Generic;
using CrashReporting;

namespace Mindscape.SyroRia.Common.Logging
{
    /// <summary>
    /// Sends exceptions to the crash-reporting service under the client API key; without a key
    /// nothing is sent.
    /// </summary>
    public abstract class ElrolixClientLoggerBase
    {
        private readonly CrashReportingClient _client;

        protected ElrolixClientLoggerBase(string apiKey)
        {
            if (!string.IsNullOrEmpty(apiKey))
            {
                _client = new CrashReportingClient(apiKey);
            }
        }

        public virtual void LogException(Exception exception)
        {
            LogException(exception, null, null, null);
        }

        /// <summary>
        /// A failure to send is swallowed, so reporting never breaks the caller.
        /// </summary>
        public virtual void LogException(Exception exception, IList<string> tags, IDictionary<string, string> customData, string user)
        {
            try
            {
                _client?.Send(exception, tags, customData, user);
            }
            catch (Exception)
            {
            }
        }
    }
}
