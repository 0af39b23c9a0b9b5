/*
 * Replaces the value of one environment variable, matched by name case-insensitively, with a fixed
 * marker and returns all other values unchanged.
 */
namespace Elrolix.ConfigurationUtil.ProcessDetection;

internal static class ProcessEnvironmentValuePolicy
{
    public const string RedactedValue = "[REDACTED]";

    public static string? Protect(string key, string? value)
    {
        return string.Equals(key, "PROTON_API_KEY", StringComparison.OrdinalIgnoreCase)
            ? RedactedValue
            : value;
    }
}
