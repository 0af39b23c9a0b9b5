/*
 * The contract for replacing all stored blacklists at once, which returns true on success.
 */
using Mindscape.SyroRia.Model;

namespace Mindscape.SyroRia.Services
{
    public interface IBlacklistManagementService
    {
        bool UpdateAll(AgentSettingsResponse agentSettings);
    }
}
