/*
 * Each transport has its own bit, so values can be combined; zero means Invalid.
 */
namespace Mindscape.SyroRia.Common.Model
{
    [System.Flags]
    public enum NetworkTransmissionMode
    {
        Invalid = 0,
        Udp = 0x1,
        Tcp = 0x2,
        NamedPipe = 0x4,
        File = 0x8
    }
}
