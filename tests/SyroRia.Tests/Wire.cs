/*
 * Builds profiler commands as byte arrays for tests. Command writes a 19-byte header, lets an
 * optional callback append the body, then patches the total length into the first two bytes.
 * MethodInfo, Begin and End supply their bodies through Command, and Batch joins finished commands
 * behind a 13-byte header that counts them.
 */
using System.Text;
using Mindscape.SyroRia.Model.WireProtocol;

namespace SyroRia.Tests;

/// <summary>
/// Profiler commands in the wire format: 2-byte length, type, process id, thread id, timestamp.
/// </summary>
static class Wire
{
    public static byte[] Command(CommandType type, int processId, int threadId = 1, long timestamp = 0, Action<BinaryWriter> body = null)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        // This is a placeholder for the length, overwritten once the body is known. The header is
        // 2+1+4+4+8 = 19 bytes.
        writer.Write((short)0);
        writer.Write((byte)type);
        writer.Write(processId);
        writer.Write(threadId);
        writer.Write(timestamp);
        body?.Invoke(writer);
        var bytes = stream.ToArray();
        // The length covers header and body: a MethodInfo for class "A" and method "Run" is
        // 19+4+3+5 = 31 bytes. It must fit a signed 16-bit field.
        BitConverter.GetBytes((short)bytes.Length).CopyTo(bytes, 0);
        return bytes;
    }

    public static byte[] MethodInfo(int processId, int functionId, string className, string methodName) =>
        Command(CommandType.CT_METHODINFO, processId, body: w => { w.Write(functionId); Ascii(w, className); Ascii(w, methodName); });

    public static byte[] Begin(int processId, int threadId, int functionId, long timestamp) =>
        Command(CommandType.CT_BEGIN, processId, threadId, timestamp, w => { w.Write(functionId); w.Write(0UL); w.Write((byte)0); });

    public static byte[] End(int processId, int threadId, int functionId, long timestamp) =>
        Command(CommandType.CT_END, processId, threadId, timestamp, w => { w.Write(functionId); w.Write(false); w.Write((short)0); });

    /// <summary>
    /// A batch: its 13-byte header (length, type, command count, counter, process id), then the
    /// commands.
    /// </summary>
    public static byte[] Batch(int processId, uint counter, params byte[][] commands)
    {
        var body = commands.SelectMany(c => c).ToArray();
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        // The length is header plus bodies, so two 32-byte Begin commands give 13+64 = 77.
        writer.Write((short)(13 + body.Length));
        writer.Write((byte)CommandType.CT_BATCH);
        writer.Write((short)commands.Length);
        writer.Write(counter);
        writer.Write(processId);
        writer.Write(body);
        return stream.ToArray();
    }

    /// <summary>
    /// The length prefix is the character count, which equals the byte count for ASCII text.
    /// </summary>
    static void Ascii(BinaryWriter w, string s) { w.Write((short)s.Length); w.Write(Encoding.ASCII.GetBytes(s)); }
}
