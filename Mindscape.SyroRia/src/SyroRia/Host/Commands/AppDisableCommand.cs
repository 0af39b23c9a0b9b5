/*
 * Disables profiling for one process through the agent and passes the Recycle flag on. Callers
 * without elevation get the access-denied result before any agent call. Agent results, and agent
 * unavailability, are turned into output and exit codes by ApplicationManagementCommandOutput.
 */
using SyroRia.Host.Management;
using Spectre.Console.Cli;

namespace SyroRia.Host.Commands;

public sealed class AppDisableCommand(IAgentLocalApiClient client, IAdministrativePrivilege privilege) : AsyncCommand<AppProfilingCommandSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, AppProfilingCommandSettings settings)
    {
        if (!privilege.IsElevated) return ApplicationManagementCommandOutput.WriteAccessDenied(settings.Json);
        try { return ApplicationManagementCommandOutput.Write(await client.DisableProfilingAsync(settings.ProcessId, settings.Recycle, CancellationToken.None), settings.Json); }
        catch (AgentUnavailableException) { return ApplicationManagementCommandOutput.WriteUnavailable(settings.Json); }
    }
}
