using System;
using Mindscape.SyroRia.Common.Agent;
using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Mindscape.SyroRia.Common.Providers;

namespace Mindscape.SyroRia.Common.Diagnostics
{
    /// <summary>
    /// The checks the configuration utilities show: whether the local agent answers, what its last
    /// registration says about the Elrolix API and the API key, and whether the profiler files for
    /// the agent's version are installed.
    /// </summary>
    public static class AgentStatus
    {
        /// <summary>
        /// The version the agent reports, or this library's own version when the agent cannot be
        /// reached, since both are installed together.
        /// </summary>
        public static Version GetAgentVersionOrFallback(AgentConnector agentConnector)
        {
            return agentConnector.GetAgentInformation().Version ?? typeof(AgentStatus).Assembly.GetName().Version;
        }

        /// <summary>
        /// Asks the agent once. The API and key checks read the registration status the agent got
        /// from the API, so they can only pass while the agent is running.
        /// </summary>
        public static AgentStatusResult RunStatusChecks(AgentConnector agentConnector, IAgentSettingsStore agentSettingsStore, bool inAzure)
        {
            var result = new AgentStatusResult();
            var information = agentConnector.GetAgentInformation();
            var status = information.Status;

            // The connector answers an unreachable agent with ConnectionError and no version.
            result.AgentConnected = information.Version != null;
            result.AgentStatusMessage = result.AgentConnected
                ? $"Connected to the SyroRia {information.Version} on port {agentConnector.AgentPort}."
                : $"Unable to connect to the SyroRia on port {agentConnector.AgentPort}. Please make sure the SyroRia service is running.";

            // Each of these statuses is an answer the API gave to the agent's registration.
            result.ApiConnected = result.AgentConnected && (status == RegistrationStatus.Registered
                || status == RegistrationStatus.Deregistered
                || status == RegistrationStatus.ServerErrorDenied
                || status == RegistrationStatus.ServerErrorInvalidApiKey
                || status == RegistrationStatus.ServerErrorMismatchedRegistrationHash);
            if (!result.AgentConnected)
            {
                result.ApiStatusMessage = "Unable to check the connection to the Elrolix API while the SyroRia is not running.";
            }
            else
            {
                result.ApiStatusMessage = result.ApiConnected
                    ? $"The SyroRia is connected to the Elrolix API at {information.ApiEndpoint}."
                    : $"The SyroRia could not register with the Elrolix API at {information.ApiEndpoint} ({status}).";
            }

            result.ApiKeyValid = result.AgentConnected && status == RegistrationStatus.Registered;
            if (string.IsNullOrEmpty(agentSettingsStore.DefaultApiKey))
            {
                result.ApiKeyStatusMessage = "No API key has been configured.";
            }
            else if (result.ApiKeyValid)
            {
                result.ApiKeyStatusMessage = "Your API key is valid.";
            }
            else
            {
                result.ApiKeyStatusMessage = status == RegistrationStatus.ServerErrorInvalidApiKey
                    ? "Your API key is not valid."
                    : "Unable to validate your API key until the SyroRia has registered with the Elrolix API.";
            }

            var profilerLocator = new ProfilerLocator(information.Version ?? typeof(AgentStatus).Assembly.GetName().Version, inAzure);
            var profilerX86Path = profilerLocator.DiscoverLatestProfilerX86DllPath();
            var profilerX64Path = profilerLocator.DiscoverLatestProfilerX64DllPath();
            result.ProfilerX86Found = profilerX86Path != null;
            result.ProfilerX86StatusMessage = result.ProfilerX86Found ? "32bit Profiler found at " + profilerX86Path : "32bit Profiler files were not found.";
            result.ProfilerX64Found = profilerX64Path != null;
            result.ProfilerX64StatusMessage = result.ProfilerX64Found ? "64bit Profiler found at " + profilerX64Path : "64bit Profiler files were not found.";

            return result;
        }
    }
}
