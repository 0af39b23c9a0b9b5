using Xunit;

// Several tests set process-wide environment variables and static settings, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Common.Tests;

/// <summary>A temporary folder of the test's own, removed on dispose.</summary>
internal sealed class TestFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("common-tests-").FullName;

    public string Sub(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
