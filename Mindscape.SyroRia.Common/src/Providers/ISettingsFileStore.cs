/*
 * Loads and saves the whole content of a settings file as a string, by file name.
 */
namespace Mindscape.SyroRia.Common.Providers
{
    public interface ISettingsFileStore
    {
        string LoadFile(string fileName);
        void SaveFile(string fileName, string fileContent);
    }
}
