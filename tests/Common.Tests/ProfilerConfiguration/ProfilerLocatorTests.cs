/*
 * Checks that ProfilerLocator finds profiler DLLs under the latest folder of its search roots,
 * choosing the variant by architecture, debug and low overhead. It also checks that API keys are
 * normalized, limited to 16 to 64 bytes of base64, and mapped to one blacklist file name.
 */
using Elrolix.ConfigurationUtil.IIS;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Xunit;

namespace Common.Tests.ProfilerConfiguration;

public class ProfilerLocatorTests
{
    [Fact]
    public void TheProfilerIsFoundInTheLatestFolder()
    {
        using var root = new TestFolder();
        Place(root.Sub("Elrolix", "ElrolixProfiler", "latest", "x64", "ElrolixProfiler.dll"));
        // The locator searches only the roots given here, so files placed under root are all it
        // sees.
        var locator = new ProfilerLocator([root.Path]);

        Assert.Equal(root.Sub("Elrolix", "ElrolixProfiler", "latest", "x64", "ElrolixProfiler.dll"), locator.DiscoverLatestProfilerX64DllPath());
        // Only an x64 DLL exists so far, so the x86 lookup finds nothing.
        Assert.Null(locator.DiscoverLatestProfilerX86DllPath());

        // The debug, low-overhead x86 variant sits under LowOverhead and has a "d" suffix.
        Place(root.Sub("Elrolix", "ElrolixProfiler", "latest", "LowOverhead", "x86", "ElrolixProfilerd.dll"));
        Assert.Equal(root.Sub("Elrolix", "ElrolixProfiler", "latest", "LowOverhead", "x86", "ElrolixProfilerd.dll"), locator.DiscoverLatestProfilerX86DllPath(debug: true, lowOverhead: true));
    }

    /// <summary>
    /// The first key has spaces around and inside it, which are removed; its 24 base64 characters
    /// make 16 bytes. The second key has 20 characters, which make 15 bytes, one too few.
    /// </summary>
    [Theory]
    [InlineData("  AAECAwQF BgcICQoLDA0ODw== ", "AAECAwQFBgcICQoLDA0ODw==")]
    [InlineData("AAECAwQFBgcICQoLDA0O", null)]
    [InlineData("not base64!", null)]
    [InlineData(null, null)]
    public void AnApiKeyIsBase64Of16To64BytesAndNamesOneBlacklistFile(string apiKey, string canonical)
    {
        Assert.Equal(canonical != null, ApiKeyValidation.TryNormalize(apiKey, out var normalized));
        // Every key that TryNormalize refuses must also make Sanitize throw.
        if (canonical == null)
        {
            Assert.Throws<ArgumentException>(() => ApiKeySanitizer.Sanitize(apiKey));
            return;
        }

        Assert.Equal(canonical, normalized);
        // The raw, untrimmed key and its canonical form must name the same blacklist file.
        Assert.Equal(BlacklistFileName.Create(canonical), ApiKeySanitizer.Sanitize(apiKey) + ".txt");
    }

    /// <summary>
    /// Creates an empty file together with any missing parent folders.
    /// </summary>
    private static void Place(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "");
    }
}
