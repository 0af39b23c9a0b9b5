/*
 * Abstract base for providers that read and change the settings that attach a CLR profiler to
 * processes. It fixes the environment variable names and values for .NET Framework and .NET Core
 * profiling, plus the profiler's own keys. The constructor builds one ProfilerLocator from the
 * agent version and Azure flag, which subclasses share. Subclasses supply loading, listing and the
 * enable, disable, suspend, resume and restart operations, while the base adds lookup by
 * identifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.SyroRia.Common.ProfilerConfiguration.Azure;

namespace Mindscape.SyroRia.Common.ProfilerConfiguration.Implementation
{
    public abstract class ConfigurationProviderBase : IConfigurationProvider
    {
        /// <summary>
        /// The COR_ names are the variables the .NET Framework runtime reads to decide whether to
        /// load a profiler, which class ID to load and from which 32 or 64 bit path.
        /// </summary>
        public const string CorEnableProfilingKeyName = "COR_ENABLE_PROFILING";
        public const string CorProfilerKeyName = "COR_PROFILER";
        public const string CorProfilerValue = "{e2338988-38cc-48cd-a6b6-b441c31f34f1}";
        public const string CorProfilerPath32KeyName = "COR_PROFILER_PATH_32";
        public const string CorProfilerPath64KeyName = "COR_PROFILER_PATH_64";

        /// <summary>
        /// .NET Core counterparts of the COR_ keys; no separate class ID constant exists for them
        /// here.
        /// </summary>
        public const string CoreClrEnableProfilingKeyName = "CORECLR_ENABLE_PROFILING";
        public const string CoreClrProfilerKeyName = "CORECLR_PROFILER";
        public const string CoreClrProfilerPath32KeyName = "CORECLR_PROFILER_PATH_32";
        public const string CoreClrProfilerPath64KeyName = "CORECLR_PROFILER_PATH_64";

        /// <summary>
        /// Setting this to EnableV2Profiler lets a profiler written for runtime version 2 load in
        /// version 4.
        /// </summary>
        public const string ProfilerCompatibilityKeyName = "COMPLUS_ProfAPI_ProfilerCompatibilitySetting";
        public const string ProfilerCompatibilityValue = "EnableV2Profiler";

        public const string ProfilerBlacklistKeyName = "PROTON_USER_OVERRIDES_FILE";
        public const string ProfilerDebugLogLevelKeyName = "PROTON_DEBUG_LOGLEVEL";
        public const string ProfilerStartupPeriodKeyName = "PROTON_STARTUP_PERIOD";
        public const string ProfilerUseMulticastKeyName = "PROTON_USE_MULTICAST";
        public const string ProfilerNetworkModeKeyName = "PROTON_NETWORK_MODE";
        public const string ProfilerFileIPCFolderKeyName = "PROTON_FILE_IPC_FOLDER";

        protected readonly ProfilerLocator ProfilerLocator;

        /// <summary>
        /// All three capability flags default to true; a subclass overrides one to report that
        /// operation as unsupported.
        /// </summary>
        public virtual bool SupportsEnableDisable => true;

        public virtual bool SupportsSuspendResume => true;

        public virtual bool SupportsRestart => true;

        protected ConfigurationProviderBase(Version agentVersion, bool inAzure = false)
        {
            ProfilerLocator = new ProfilerLocator(agentVersion, inAzure);
        }

        public abstract void LoadConfigurationData();

        /// <summary>
        /// Scans the full list with a case-sensitive string Equals; the first match wins on
        /// duplicate identifiers, no match returns null, and a configuration with a null Identifier
        /// throws.
        /// </summary>
        public virtual IProfilerConfiguration GetConfiguration(string identifier)
        {
            return GetAllConfigurations().FirstOrDefault(c => c.Identifier.Equals(identifier));
        }

        public abstract IList<IProfilerConfiguration> GetAllConfigurations();

        public abstract bool Enable(IProfilerConfiguration configuration);

        public abstract bool Disable(IProfilerConfiguration configuration);

        public abstract bool Suspend(IProfilerConfiguration configuration);

        public abstract bool Resume(IProfilerConfiguration configuration);

        public abstract bool Restart(IProfilerConfiguration configuration);
    }
}
