namespace Elrolix.ConfigurationUtil.IIS;

internal static class ApiKeyValidation
{
    /// <summary>
    /// Decoded-length bounds are a range; keep the minimum below the maximum.
    /// </summary>
    private const int MinimumDecodedLength = 16;
    private const int MaximumDecodedLength = 64;
    private const int MaximumKeyLength = 128;

    /// <summary>
    /// Trims the key and accepts it when it is Base64 of 16 to 64 bytes in at most 128
    /// characters; the normalized key is the canonical Base64 of those bytes. Null is refused.
    /// </summary>
    public static bool TryNormalize(string? apiKey, out string normalizedApiKey)
    {
        normalizedApiKey = string.Empty;
        var trimmed = apiKey?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > MaximumKeyLength)
        {
            return false;
        }

        byte[] decoded;
        try
        {
            decoded = Convert.FromBase64String(trimmed);
        }
        catch (FormatException)
        {
            return false;
        }

        if (decoded.Length < MinimumDecodedLength || decoded.Length > MaximumDecodedLength)
        {
            return false;
        }

        normalizedApiKey = Convert.ToBase64String(decoded);
        return true;
    }
}
