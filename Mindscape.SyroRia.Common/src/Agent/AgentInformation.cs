/*
 * Holds the agent's JSON reply to register, deregister and info requests. The constructor's
 * defaults stay in place for any field the reply leaves out.
 */
using System;
using Mindscape.SyroRia.Common.Model;

namespace Mindscape.SyroRia.Common.Agent
{
    public class AgentInformation
    {
        public AgentInformation()
        {
            Status = RegistrationStatus.Unknown;
            ApiEndpoint = "Unknown";
        }

        public string ApiEndpoint { get; set; }
        public Version Version { get; set; }
        public RegistrationStatus Status { get; set; }
    }
}
