/*
 * Registers an API key for one process through the agent. The steps run in order: check elevation,
 * read the key, normalise it with ApiKeyInputPolicy, then send it together with AllowSharedPool.
 * Input that fails normalisation ends with exit code 12 before the agent is contacted.
 */
using SyroRia.Host.Management;
using Spectre.Console.Cli;
using System.ComponentModel;

namespace SyroRia.Host.Commands;

public sealed class AppRegisterCommand(IAgentLocalApiClient client, IApiKeyInput apiKeyInput, IAdministrativePrivilege privilege) : AsyncCommand<AppRegisterCommand.Settings>
{
    public sealed class Settings : AppManagementSettings
    {
        /// <summary>
        /// This flag is passed to the agent. A pool-consent failure comes back as
        /// SharedPoolConsent, which exits with 13.
        /// </summary>
        [CommandOption("--allow-shared-pool")] [DefaultValue(false)]
        [Description("Acknowledge that registration affects every application sharing the IIS pool.")]
        public bool AllowSharedPool { get; set; }
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        if (!privilege.IsElevated) return ApplicationManagementCommandOutput.WriteAccessDenied(settings.Json);
        // The key is read only after the elevation check, so a caller without elevation is never
        // prompted.
        var input = await apiKeyInput.ReadAsync(CancellationToken.None);
        if (!ApiKeyInputPolicy.TryNormalize(input, out var apiKey))
            return ApplicationManagementCommandOutput.WriteInputFailure(
                settings.Json,
                "The API key must be valid Base64 decoding to 16-64 bytes.");
        try
        { return ApplicationManagementCommandOutput.Write(await client.RegisterAppAsync(settings.ProcessId, apiKey, settings.AllowSharedPool, CancellationToken.None), settings.Json); }
        catch (AgentUnavailableException) { return ApplicationManagementCommandOutput.WriteUnavailable(settings.Json); }
    }
}
