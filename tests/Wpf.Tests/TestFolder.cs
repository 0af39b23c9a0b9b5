namespace Wpf.Tests;

/// <summary>A temporary folder of the test's own, removed on dispose.</summary>
internal sealed class TestFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("wpf-tests-").FullName;

    public string Sub(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public void Dispose()
    {
        try
        {
            Directory.Delete(Path, recursive: true);
        }
        catch (IOException)
        {
            // A stopped agent's workers may still be writing into it; the temp folder is left.
        }
    }
}
