/*
 * Writes a details text and a binary payload side by side in the current working directory, both
 * named from the identifier. ChangeExtension replaces any extension the identifier already has, so
 * "dump.x" gives "dump.txt" and "dump.bin". Existing files with those names are overwritten.
 */
using System.IO;

namespace Mindscape.SyroRia.Utils
{
    public static class PayloadUtils
    {
        public static void Persist(string identifier, byte[] payload, string details)
        {
            var baseFilename = Path.Combine(Directory.GetCurrentDirectory(), identifier);
            File.WriteAllText(Path.ChangeExtension(baseFilename, ".txt"), details);
            File.WriteAllBytes(Path.ChangeExtension(baseFilename, ".bin"), payload);
        }
    }
}
