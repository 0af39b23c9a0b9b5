/*
 * Single operation, WriteBlacklistFiles, that reports its outcome as a bool.
 */
namespace Mindscape.SyroRia.Services.Blacklist
{
    public interface IBlacklistFileWriter
    {
        bool WriteBlacklistFiles();
    }
}
