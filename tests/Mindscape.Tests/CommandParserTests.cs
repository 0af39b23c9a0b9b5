/*
 * Builds raw profiler wire commands byte by byte and checks that `CommandParser` turns each
 * command type into its matching command object with the written values. `Command` writes the
 * shared header and body, `Parse<T>` parses the result and checks the header fields, and the small
 * writers reproduce the three string layouts the protocol uses. The second test covers the failure
 * paths: an unknown type or a buffer shorter than its header gives null, and a declared length too
 * short for the body throws.
 */
using System.Text;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Model.WireProtocol;
using Mindscape.SyroRia.Model.WireProtocol.Commands;
using Mindscape.SyroRia.Model.WireProtocol.ExtendedCommands;
using Xunit;

namespace Mindscape.Tests;

public class CommandParserTests
{
    // The wire header: 2-byte total length, 1-byte type, process id, thread id, 8-byte timestamp.
    static byte[] Command(CommandType type, Action<BinaryWriter> body = null)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        // The length is written as zero and patched once the body's size is known. The header
        // alone is 2 + 1 + 4 + 4 + 8 = 19 bytes, so a command with no body declares 19.
        writer.Write((short)0);
        writer.Write((byte)type);
        writer.Write(4242);
        writer.Write(17);
        writer.Write(123456789L);
        body?.Invoke(writer);
        var bytes = stream.ToArray();
        // The patched total counts the header too, so for example a body of one 8-byte value gives
        // 27.
        BitConverter.GetBytes((short)bytes.Length).CopyTo(bytes, 0);
        return bytes;
    }

    /// <summary>
    /// A 16-bit character count, then one ASCII byte per character.
    /// </summary>
    static void Ascii(BinaryWriter w, string s) { w.Write((short)s.Length); w.Write(Encoding.ASCII.GetBytes(s)); }

    /// <summary>
    /// The same layout with an 8-bit count, so names longer than 255 characters cannot be written
    /// this way.
    /// </summary>
    static void ShortAscii(BinaryWriter w, string s) { w.Write((byte)s.Length); w.Write(Encoding.ASCII.GetBytes(s)); }

    /// <summary>
    /// The type byte tells the parser to decode UTF-8, and the 16-bit count is in bytes, not
    /// characters.
    /// </summary>
    static void Encoded(BinaryWriter w, string s) { var b = Encoding.UTF8.GetBytes(s); w.Write((byte)EncodingType.UTF8); w.Write((short)b.Length); w.Write(b); }

    static T Parse<T>(CommandType type, Action<BinaryWriter> body = null) where T : CommandBase
    {
        // `Assert.IsType` fails on a null result as well as on a command of another type.
        var command = Assert.IsType<T>(CommandParser.Parse(Command(type, body)));
        // All commands share process 4242, thread 17 and timestamp 123456789, so this one tuple
        // checks header decoding for every command type.
        Assert.Equal((type, 4242, 17, 123456789L), (command.Type, command.ProcessId, command.ThreadId, command.Timestamp));
        return command;
    }

    [Fact]
    public void EachWireCommandParsesIntoItsCommandWithTheWrittenValues()
    {
        // Body: function id 31, instance id 99, a byte of 1, then the single argument.
        var begin = Parse<BeginCallCommand>(CommandType.CT_BEGIN, w =>
        {
            w.Write(31); w.Write(99UL); w.Write((byte)1);
            // One argument: its length, then type, short ASCII name and value.
            w.Write((short)8); w.Write((byte)VariableType.VT_INT32); ShortAscii(w, "id"); w.Write(7);
        });
        Assert.Equal((31, 99UL, "id", VariableType.VT_INT32, (object)7), (begin.FunctionId, begin.InstanceId, begin.Arguments.Single().Name, begin.Arguments.Single().Type, begin.Arguments.Single().Values.Single()));

        var end = Parse<EndCallCommand>(CommandType.CT_END, w =>
        {
            w.Write(31); w.Write(true);
            // The string value is UTF-16, so "ok" is 4 bytes, and its prefix counts bytes.
            var text = Encoding.Unicode.GetBytes("ok");
            // With an empty name the value's length is 1 + 1 + 2 + 4 = 8: type, name length,
            // string byte count and text.
            w.Write((short)(1 + 1 + 2 + text.Length)); w.Write((byte)VariableType.VT_STRING); ShortAscii(w, ""); w.Write((short)text.Length); w.Write(text);
        });
        Assert.Equal((31, true, (object)"ok"), (end.FunctionId, end.IsTail, end.ReturnValue.Values.Single()));

        var info = Parse<MethodInfoCommand>(CommandType.CT_METHODINFO, w => { w.Write(31); Ascii(w, "Shop.Orders"); Ascii(w, "Get"); });
        Assert.Equal((31, "Shop.Orders", "Get"), (info.FunctionId, info.ClassName, info.MethodName));
        // The second method-info form carries the same fields plus a trailing source byte.
        var info2 = Parse<MethodInfo2Command>(CommandType.CT_METHODINFO_2, w => { w.Write(32); Ascii(w, "Shop.Cart"); Ascii(w, "Add"); w.Write((byte)MethodCallSource.System); });
        Assert.Equal((32, "Shop.Cart", "Add", MethodCallSource.System), (info2.FunctionId, info2.ClassName, info2.MethodName, info2.Source));

        // These types have no body and parse from the header alone.
        Parse<ThreadStartCommand>(CommandType.CT_THREAD_START);
        Parse<ThreadEndCommand>(CommandType.CT_THREAD_END);
        Parse<ProcessStartedCommand>(CommandType.CT_PROCESS_START);
        Parse<ProcessEndedCommand>(CommandType.CT_PROCESS_END);
        Parse<ProfilerSamplingCommand>(CommandType.CT_PROFILER_SAMPLING);
        // The frequency is the tick rate that later turns timestamps and durations into time.
        Assert.Equal(10_000_000UL, Parse<ProcessFrequencyCommand>(CommandType.CT_PROCESS_FREQUENCY, w => w.Write(10_000_000UL)).Frequency);
        var processType = Parse<ProcessTypeCommand>(CommandType.CT_PROCESS_TYPE, w => { Ascii(w, "CLR"); Ascii(w, "IIS_WORKER_PROCESS"); });
        Assert.Equal(("CLR", "IIS_WORKER_PROCESS"), (processType.TechnologyType, processType.ProcessType));
        Assert.Equal(0xDEADBEEFUL, Parse<ExceptionRaisedCommand>(CommandType.CT_EXCEPTION_THROWN, w => w.Write(0xDEADBEEFUL)).ObjectId);
        Assert.Equal(31, Parse<UnwindCallCommand>(CommandType.CT_EXCEPTION_FRAME, w => w.Write(31)).FunctionId);

        var sql = Parse<SqlInformationCommand>(CommandType.CT_SQL_INFORMATION, w =>
        {
            Encoded(w, "SqlClient"); Encoded(w, "db"); Encoded(w, "shop"); Encoded(w, "select 1"); w.Write(250L);
        });
        Assert.Equal(("SqlClient", "db", "shop", "select 1", 250L), (sql.DataProvider, sql.Host, sql.Database, sql.Query, sql.Duration));

        // Incoming and outgoing HTTP commands share this layout: a UTF-16 URL with a byte count
        // (18 bytes for "/orders/7"), a short ASCII verb, a 16-bit status and a 64-bit duration.
        void Http(BinaryWriter w)
        {
            var url = Encoding.Unicode.GetBytes("/orders/7");
            w.Write((short)url.Length); w.Write(url); ShortAscii(w, "POST"); w.Write((ushort)201); w.Write(900L);
        }
        var incoming = Parse<HttpIncomingRequestInformationCommand>(CommandType.CT_HTTP_INCOMING_INFORMATION, Http);
        Assert.Equal(("/orders/7", "POST", (ushort)201, 900L), (incoming.Url, incoming.HttpVerb, incoming.StatusCode, incoming.Duration));
        var outgoing = Parse<HttpOutgoingRequestInformationCommand>(CommandType.CT_HTTP_OUTGOING_INFORMATION, Http);
        Assert.Equal(("/orders/7", "POST", (ushort)201, 900L), (outgoing.Url, outgoing.HttpVerb, outgoing.StatusCode, outgoing.Duration));
    }

    [Fact]
    public void UnknownOrShortCommandsGiveNullAndATooShortDeclaredLengthThrows()
    {
        // Type 99 matches no command, so the parser returns null rather than throwing.
        Assert.Null(CommandParser.Parse(Command((CommandType)99)));
        // Two bytes declaring a length of 3 are shorter than the 19-byte header, which gives null.
        Assert.Null(CommandParser.Parse(new byte[] { 3, 0 }));
        // An unwind command needs a 4-byte function id, but this one declares only the 19 header
        // bytes, so parsing it throws instead of reading beyond the command.
        var unwind = Command(CommandType.CT_EXCEPTION_FRAME);
        Assert.Throws<InvalidDataException>(() => CommandParser.Parse(unwind));
    }
}
