using Elrolix.ConfigurationUtil.IIS;

namespace SyroRia.Host.Management;

/// <summary>
/// The CLI accepts a key by the same rule as the agent, so a key refused here would be refused there.
/// </summary>
public static class ApiKeyInputPolicy
{
    public static bool TryNormalize(string? input, out string apiKey)
    {
        return ApiKeyValidation.TryNormalize(input, out apiKey);
    }
}
