/*
 * Each agent management call goes through SendAsync. A public method gives a relative path and,
 * for a post, an anonymous body. SendAsync then makes a fresh client from
 * LocalAgentManagementClient.Create, sends the request, checks the status and reads the JSON
 * reply. No state is kept between calls other than the handler and the shared serializer options,
 * so the calls may be made in any order.
 */
using System.Net;
using System.Net.Http.Json;
using Elrolix.ConfigurationUtil;
using Elrolix.ConfigurationUtil.ProcessDetection;
using Mindscape.SyroRia.Services.ApplicationManagement;

namespace SyroRia.Host.Management;

/// <summary>
/// Calls the agent's local management API with the token of LocalAgentManagementClient. The token
/// is read on each call, so a client made before the agent first started still works once it runs.
/// </summary>
public sealed class AgentLocalApiClient(HttpMessageHandler handler) : IAgentLocalApiClient
{
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively, so new { apiKey,
    /// allowSharedPool } goes out as {"apiKey":…,"allowSharedPool":…}. The converter writes and
    /// reads enums by name, not by number.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>
    /// This one handler is passed to every client this instance creates.
    /// </summary>
    public AgentLocalApiClient() : this(new HttpClientHandler()) { }

    public async Task<IReadOnlyList<App>> DiscoverAppsAsync(CancellationToken cancellationToken)
    {
        // The result is awaited so the List read from the body can be returned as an
        // IReadOnlyList.
        return await SendAsync(client => client.GetAsync("apps", cancellationToken),
            response => response.Content.ReadFromJsonAsync<List<App>>(JsonOptions, cancellationToken));
    }

    public Task<ProcessDetails.Detail?> GetAppDetailsAsync(int processId, CancellationToken cancellationToken)
    {
        // A 404 for apps/{processId} becomes null, which the caller can treat as an unknown
        // process. Any other status has already passed EnsureSuccessStatusCode by the time it is
        // read.
        return SendAsync(client => client.GetAsync($"apps/{processId}", cancellationToken),
            response => response.StatusCode == HttpStatusCode.NotFound
                ? Task.FromResult<ProcessDetails.Detail?>(null)
                : response.Content.ReadFromJsonAsync<ProcessDetails.Detail?>(JsonOptions, cancellationToken));
    }

    public Task<ApplicationManagementResult> RegisterAppAsync(int processId, string apiKey, bool allowSharedPool, CancellationToken cancellationToken)
    {
        // The API key travels in the request body, never in the path.
        return PostAsync($"apps/{processId}/register", new { apiKey, allowSharedPool }, cancellationToken);
    }

    public Task<ApplicationManagementResult> UnregisterAppAsync(int processId, bool recycle, CancellationToken cancellationToken)
    {
        return PostAsync($"apps/{processId}/unregister", new { recycle }, cancellationToken);
    }

    public Task<ApplicationManagementResult> EnableProfilingAsync(int processId, bool recycle, CancellationToken cancellationToken)
    {
        return PostAsync($"apps/{processId}/enable", new { recycle }, cancellationToken);
    }

    public Task<ApplicationManagementResult> DisableProfilingAsync(int processId, bool recycle, CancellationToken cancellationToken)
    {
        return PostAsync($"apps/{processId}/disable", new { recycle }, cancellationToken);
    }

    /// <summary>
    /// Every post reply is read as an ApplicationManagementResult, including a 404 reply.
    /// </summary>
    private Task<ApplicationManagementResult> PostAsync(string path, object body, CancellationToken cancellationToken)
    {
        return SendAsync(client => client.PostAsJsonAsync(path, body, JsonOptions, cancellationToken),
            response => response.Content.ReadFromJsonAsync<ApplicationManagementResult>(JsonOptions, cancellationToken));
    }

    /// <summary>
    /// A missing or unreadable token, a refused connection and a refused token all mean the agent
    /// cannot be used; 404 is left to the caller.
    /// </summary>
    private async Task<T> SendAsync<T>(Func<HttpClient, Task<HttpResponseMessage>> send, Func<HttpResponseMessage, Task<T>> read)
    {
        try
        {
            // A client is made for each call, so the token is fetched anew each time. The client
            // and the response are disposed when the call ends.
            using var client = LocalAgentManagementClient.Create(handler);
            using var response = await send(client);
            // 404 is exempt so that read decides what it means. Any other error status throws
            // HttpRequestException, which is caught below.
            if (response.StatusCode != HttpStatusCode.NotFound) response.EnsureSuccessStatusCode();
            return await read(response);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException or FormatException)
        {
            // Only the listed exception types are wrapped, and the original is kept as the inner
            // exception. Anything else, such as a cancellation, passes through unchanged.
            throw new AgentUnavailableException("The SyroRia agent's local management API is unavailable.", ex);
        }
    }
}
