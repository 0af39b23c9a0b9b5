using System;
using System.Collections.Generic;
using System.Diagnostics;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Utils
{
    /// <summary>
    /// Maps process ids to a ProcessType once per id so the hot lookup path never repeats the
    /// process query.
    /// </summary>
    public static class ProcessUtils
    {
        /// <summary>
        /// Entries are never removed, so a reused process id keeps whatever type was cached for its
        /// first owner.
        /// </summary>
        static Dictionary<int, ProcessType> _processTypeMap = new Dictionary<int, ProcessType>();

        private static void EnsureProcessTypeMapping(int processId)
        {
            if (!_processTypeMap.ContainsKey(processId))
            {
                // An id whose process has exited is cached as Standalone, because the name lookup
                // returns null.
                _processTypeMap[processId] = GetProcessTypeByIdRaw(processId);
            }
        }

        public static string GetProcessNameById(int processId)
        {
            try
            {
                Process process = Process.GetProcessById(processId);

                if (process != null)
                {
                    return process.ProcessName.ToLowerInvariant();
                }
            }
            catch (ArgumentException)
            {
                // GetProcessById will through an ArgumentException if the process no longer exists
            }
            // Null means the process could not be found; callers compare the name, so null falls
            // through to Standalone.
            return null;
        }

        // NB This method will be called VERY often. DO NOT add any expensive/IO calls such as looking up the ProcessType in Configuration.
        public static ProcessType GetProcessTypeById(int processId)
        {
            EnsureProcessTypeMapping(processId);

            return _processTypeMap[processId];
        }

        // A hard coded switch, as we no longer support any configuration for process types.
        private static ProcessType GetProcessTypeByIdRaw(int processId)
        {
            ProcessType processType = ProcessType.Standalone;

            var processName = GetProcessNameById(processId);

            // Names are lowercased by GetProcessNameById, so this comparison does not depend on
            // case.
            if (processName == "w3wp")
            {
                processType = ProcessType.IIS;
            }

            return processType;
        }

        internal static void AddManualProcessMapping(int processId, ProcessType processType)
        {
            // Overwrites any cached entry, so a manual mapping wins even after a lookup has
            // already run.
            _processTypeMap[processId] = processType;
        }
    }
}
