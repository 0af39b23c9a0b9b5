// Stand-in for the client of the product's crash-reporting service, which cannot be had here.
// It builds the same report (exception, tags, custom data, user, client key) and writes it as one
// JSON line to System.Diagnostics.Trace instead of sending it; nothing leaves the machine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;

namespace CrashReporting
{
    public class CrashReportingClient
    {
        private readonly string _apiKey;

        public CrashReportingClient(string apiKey)
        {
            _apiKey = apiKey;
        }

        public void Send(Exception exception, IList<string> tags, IDictionary<string, string> customData, string user)
        {
            var report = new
            {
                ApiKey = _apiKey,
                OccurredOn = DateTime.UtcNow,
                Machine = Environment.MachineName,
                Error = new { Type = exception.GetType().FullName, exception.Message, exception.StackTrace },
                Tags = tags,
                CustomData = customData,
                User = user
            };
            Trace.WriteLine(JsonConvert.SerializeObject(report), "CrashReport");
        }
    }
}
