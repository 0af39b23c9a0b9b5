/*
 * Derives a per-API-key file name of the form "v1-<lowercase hex SHA-256>.txt", accepting only
 * keys already in the canonical form from ApiKeyValidation.
 */
using System.Security.Cryptography;
using System.Text;

namespace Elrolix.ConfigurationUtil.IIS;

internal static class BlacklistFileName
{
    private const string DigestDomain = "elrolix-apm-blacklist:v1\0";

    /// <summary>
    /// Full path-segment filename: v1-&lt;lowercase-hex SHA256&gt;.txt
    /// </summary>
    public static string Create(string apiKey)
    {
        // The key must both normalize and equal its own canonical form, so two spellings of one
        // key cannot map to two different files.
        if (!ApiKeyValidation.TryNormalize(apiKey, out var canonical)
            || !string.Equals(apiKey, canonical, StringComparison.Ordinal))
        {
            throw new ArgumentException("The API key has an invalid blacklist identity format.", nameof(apiKey));
        }

        // The fixed prefix goes in front of the key before hashing, so the name never equals a
        // bare SHA-256 of the key.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(DigestDomain + apiKey));
        return "v1-" + Convert.ToHexString(hash).ToLowerInvariant() + ".txt";
    }
}
