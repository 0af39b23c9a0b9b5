/*
 * Byte-sized HTTP method codes: the standard methods take 0 through 8, Custom is 9 and None is
 * 255.
 */
namespace Mindscape.SyroRia.Model
{
    public enum KestrelHttpMethod : byte
    {
        Get,
        Put,
        Delete,
        Post,
        Head,
        Trace,
        Patch,
        Connect,
        Options,
        Custom = 9,
        None = 255
    }
}
