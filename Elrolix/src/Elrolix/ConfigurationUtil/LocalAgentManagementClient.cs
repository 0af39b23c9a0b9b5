/*
 * Builds an HttpClient that calls the local management endpoint on localhost port 18100, sending
 * the stored credential as a default header on every request. The settings directory comes from an
 * environment variable, or falls back to a folder under the common application data path.
 */
using Mindscape.SyroRia.Common.Management;

namespace Elrolix.ConfigurationUtil;

internal static class LocalAgentManagementClient
{
    public static HttpClient Create(HttpMessageHandler handler)
    {
        var settingsRoot = Environment.GetEnvironmentVariable("Elrolix_SettingsDirectoryPath") ??
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Elrolix",
                "AgentSettings");
        // Create only reads the credential and never initializes it, so the credential file must
        // already exist and be valid; otherwise GetCredential throws.
        var authorization = new LocalManagementAuthorization(settingsRoot);

        // The caller keeps ownership of the handler, and disposing this client leaves the handler
        // usable.
        var client = new HttpClient(handler, disposeHandler: false)
        {
            BaseAddress = new Uri("http://localhost:18100/")
        };
        client.DefaultRequestHeaders.Add(LocalManagementAuthorization.HeaderName, authorization.GetCredential());
        return client;
    }
}
