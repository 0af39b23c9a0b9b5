/*
 * Declares agent registration and deregistration, polling for AgentMessage items and acknowledging
 * each one, and fetching AgentSettingsResponse. It also raises AgentCommandReceived with the
 * handler type declared on AgentManagementService.
 */
using System.Collections.Generic;
using Mindscape.SyroRia.Model;

namespace Mindscape.SyroRia.Services.Messaging
{
    public interface IAgentManagementService
    {
        IList<AgentMessage> CheckForMessages();
        AgentSettingsResponse RequestAgentSettings();
        void AcknowledgeMessage(AgentMessage message);

        event AgentManagementService.AgentCommandReceivedEventHandler AgentCommandReceived;

        void Register();
        void DeRegister();
    }
}
