using Elrolix.ConfigurationUtil.ProcessDetection;
using Mindscape.SyroRia.Services.ApplicationManagement;

namespace SyroRia.Host.Management;

/// <summary>
/// The calls the app commands make to the running agent; each throws AgentUnavailableException
/// when the agent cannot be reached.
/// </summary>
public interface IAgentLocalApiClient
{
    Task<IReadOnlyList<App>> DiscoverAppsAsync(CancellationToken cancellationToken);

    Task<ProcessDetails.Detail?> GetAppDetailsAsync(int processId, CancellationToken cancellationToken);

    Task<ApplicationManagementResult> RegisterAppAsync(int processId, string apiKey, bool allowSharedPool, CancellationToken cancellationToken);

    Task<ApplicationManagementResult> UnregisterAppAsync(int processId, bool recycle, CancellationToken cancellationToken);

    Task<ApplicationManagementResult> EnableProfilingAsync(int processId, bool recycle, CancellationToken cancellationToken);

    Task<ApplicationManagementResult> DisableProfilingAsync(int processId, bool recycle, CancellationToken cancellationToken);
}
