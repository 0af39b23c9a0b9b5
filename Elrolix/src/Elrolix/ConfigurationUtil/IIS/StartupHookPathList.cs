using System;
using System.Collections.Generic;
using System.Linq;

namespace Elrolix.ConfigurationUtil.IIS;

/// <summary>
/// Applies an operation-owned change to an IIS DOTNET_STARTUP_HOOKS string.
/// </summary>
public static class StartupHookPathList
{
    private const char Separator = ';';

    /// <summary>
    /// Adds the Elrolix hook while preserving unrelated startup hooks exactly once.
    /// </summary>
    public static string Add(string? existingValue, string elrolixPath)
    {
        // Add requires a path, while Remove accepts null and then matches only by file name.
        if (string.IsNullOrWhiteSpace(elrolixPath))
        {
            throw new ArgumentException("The Elrolix startup-hook path is required.", nameof(elrolixPath));
        }

        // Puts Elrolix last and keeps the other hooks in their order. For example,
        // "a.dll;X\Elrolix.Apm.StartupHook.dll" with path P becomes "a.dll;P".
        var paths = Parse(existingValue)
            .Where(path => !IsElrolixPath(path, elrolixPath))
            .Append(elrolixPath)
            .ToArray();

        return string.Join(Separator, paths);
    }

    /// <summary>
    /// Removes Elrolix hooks while preserving unrelated ones. Returns null when
    /// the variable only contained Elrolix's hook.
    /// </summary>
    public static string? Remove(string? existingValue, string? elrolixPath)
    {
        var paths = Parse(existingValue)
            .Where(path => !IsElrolixPath(path, elrolixPath))
            .ToArray();

        // Null instead of an empty string tells callers to delete the variable, not to store an
        // empty value.
        return paths.Length == 0
            ? null
            : string.Join(Separator, paths);
    }

    private static IEnumerable<string> Parse(string? value)
    {
        // Entries are trimmed and empty segments dropped, so "a; ;b;" parses as [a, b] and is
        // rejoined without spaces.
        return (value ?? string.Empty)
            .Split(Separator, StringSplitOptions.RemoveEmptyEntries)
            .Select(path => path.Trim())
            .Where(path => path.Length > 0);
    }

    private static bool IsElrolixPath(string candidate, string? elrolixPath)
    {
        if (!string.IsNullOrWhiteSpace(elrolixPath) &&
            string.Equals(candidate, elrolixPath, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Remove prior installations even if their version folder differs.
        // Unrelated user hooks use other assembly names and are preserved.
        return candidate.EndsWith("/Elrolix.Apm.StartupHook.dll", StringComparison.OrdinalIgnoreCase) ||
               candidate.EndsWith("\\Elrolix.Apm.StartupHook.dll", StringComparison.OrdinalIgnoreCase);
    }
}
