/*
 * Supplies per-process tags: the machine name, the process name looked up by id, and the
 * application pool name for IIS processes only, taken from the configuration's identifier.
 */
using Mindscape.SyroRia.Common.Providers;
using Mindscape.SyroRia.Services;
using System.Collections.Generic;
using System.Diagnostics;
using Environment = System.Environment;

namespace Mindscape.SyroRia.Trace
{
    public class SystemTagPairSource : ITagPairSource
    {
        private IProcessConfigurationProvider _processConfigProvider;

        public SystemTagPairSource(IProcessConfigurationProvider processConfigurationProvider)
        {
            _processConfigProvider = processConfigurationProvider;
        }

        public IDictionary<string, string> GetTagPairs(int processId)
        {
            var result = new Dictionary<string, string>();
            var config = _processConfigProvider.GetConfigurationForProcess(processId);

            result["MachineName"] = Environment.MachineName;
            // If this is null, TraceTagger skips the tag.
            result["ProcessName"] = _processConfigProvider.GetProcessNameById(processId);
            // The null-conditional check makes a missing configuration skip the pool tag instead
            // of throwing.
            if (config?.ProcessType == Mindscape.Elrolix.APM.Messages.Binary.ProcessType.IIS)
            {
                result["ApplicationPoolName"] = config.Identifier;
            }
            
            return result;
        }
    }
}
