namespace Elrolix.ConfigurationUtil.IIS;

internal static class ApiKeyValidation
{
    /// <summary>
    /// Decoded-length bounds are a range; keep the minimum below the maximum.
    /// </summary>
    private const int MinimumDecodedLength = 16;
    private const int MaximumDecodedLength = 64;
    private const int MaximumKeyLength = 128;
}
