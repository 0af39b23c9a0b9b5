using System.IO;

namespace Mindscape.SyroRia.Common.Providers
{
  /// <summary>
  /// Keeps each settings file under one folder, which is created on the first save.
  /// </summary>
  public class SettingsFileStore : ISettingsFileStore
  {
    private readonly string _directory;

    public SettingsFileStore(string directory)
    {
      _directory = directory;
    }

    /// <summary>
    /// Returns null when the file does not exist yet.
    /// </summary>
    public string LoadFile(string fileName)
    {
      var path = Path.Combine(_directory, fileName);
      return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public void SaveFile(string fileName, string fileContent)
    {
      Directory.CreateDirectory(_directory);
      File.WriteAllText(Path.Combine(_directory, fileName), fileContent);
    }
  }
}
