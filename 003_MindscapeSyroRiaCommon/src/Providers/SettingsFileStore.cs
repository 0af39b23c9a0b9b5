using System;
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

    /// <summary>
    /// Writes a temporary file of its own first and moves it over the old one, so a reader or
    /// writer in another process (agent and utility share the folder) never sees a half-written
    /// file.
    /// </summary>
    public void SaveFile(string fileName, string fileContent)
    {
      Directory.CreateDirectory(_directory);
      var path = Path.Combine(_directory, fileName);
      var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
      File.WriteAllText(temporaryPath, fileContent);
      File.Move(temporaryPath, path, overwrite: true);
    }
  }
}
