/*
 * Reads and writes primitive values and length-prefixed strings on a Stream, and turns bytes into
 * text for display. Every read goes through Read. A failed or short read returns zero, false or an
 * empty string instead of throwing. Numbers use BitConverter on both sides, so they are in the
 * machine's byte order. Strings are written as a short byte count followed by UTF-8 bytes, which
 * is the form ReadUnicodeString reads back.
 */
using Mindscape.Elrolix4Net.Attributes;
using System;
using System.IO;
using System.Text;

namespace Mindscape.Elrolix.APM.Utilities
{
    [DoNotProfile]
    public static class ByteUtils
    {
        #region Reading

        /// <summary>
        /// Returns a new buffer of the requested size. It returns null instead when the stream
        /// throws an I/O, disposed or overflow exception, or ends before the buffer is full, and
        /// callers treat null as no value.
        /// </summary>
        public static byte[] Read(Stream stream, int length)
        {
            // The loop is needed because Stream.Read may return fewer bytes than asked. A return
            // of zero means the stream ended, so the partial buffer is dropped. A negative length
            // makes the allocation throw OverflowException, and a length of zero gives an empty
            // array.
            try
            {
                byte[] buffer = new byte[length];
                int offset = 0;
                while (offset < length)
                {
                    int read = stream.Read(buffer, offset, length - offset);
                    if (read <= 0)
                        return null;
                    offset += read;
                }
                return buffer;
            }
            catch (IOException)
            {
                return null;
            }
            catch (ObjectDisposedException)
            {
                return null;
            }
            catch (OverflowException)
            {
                return null;
            }
        }

        /// <summary>
        /// A failed read and a real zero byte both return 0, so callers can't tell them apart. The
        /// same holds for the other fixed-size readers below.
        /// </summary>
        public static byte ReadByte(Stream stream)
        {
            byte[] buf = Read(stream, 1);
            return buf != null && buf.Length > 0 ? buf[0] : (byte)0;
        }

        /// <summary>
        /// BitConverter.ToBoolean treats any non-zero byte as true, so 2 reads as true just like 1.
        /// </summary>
        public static bool ReadBoolean(Stream stream)
        {
            byte[] buf = Read(stream, 1);
            return buf != null && buf.Length > 0 ? BitConverter.ToBoolean(buf, 0) : false;
        }

        public static short ReadShort(Stream stream)
        {
            byte[] buf = Read(stream, 2);
            return buf != null && buf.Length > 0 ? BitConverter.ToInt16(buf, 0) : (short)0;
        }

        public static int ReadInt32(Stream stream)
        {
            byte[] buf = Read(stream, 4);
            return buf != null && buf.Length > 0 ? BitConverter.ToInt32(buf, 0) : 0;
        }

        public static long ReadInt64(Stream stream)
        {
            byte[] buf = Read(stream, 8);
            return buf != null && buf.Length > 0 ? BitConverter.ToInt64(buf, 0) : 0;
        }

        internal static ulong ReadUInt64(Stream stream)
        {
            byte[] buf = Read(stream, 8);
            return buf != null && buf.Length > 0 ? BitConverter.ToUInt64(buf, 0) : 0;
        }

        /// <summary>
        /// Reads a one-byte length from 0 to 255, then that many ASCII bytes. A zero length or a
        /// short stream gives an empty string.
        /// </summary>
        public static String ReadShortAsciiString(this Stream stream)
        {
            byte length = ReadByte(stream);
            String str = String.Empty;
            if (length > 0)
            {
                byte[] strBytes = Read(stream, length);
                if (strBytes != null && strBytes.Length > 0)
                    str = Encoding.ASCII.GetString(strBytes);
            }
            return str;
        }

        /// <summary>
        /// Works like ReadShortAsciiString but with a two-byte length. A negative length, such as
        /// the -1 that Write uses for null, gives an empty string.
        /// </summary>
        public static String ReadAsciiString(this Stream stream)
        {
            short length = ReadShort(stream);
            string str = string.Empty;
            if (length > 0)
            {
                byte[] strBytes = Read(stream, length);
                if (strBytes != null && strBytes.Length > 0)
                    str = Encoding.ASCII.GetString(strBytes);
            }
            return str;
        }

        /// <summary>
        /// Pairs with Write(Stream, string). The -1 written for null fails the length &gt; 0 test,
        /// so a null string reads back as empty.
        /// </summary>
        public static string ReadUnicodeString(Stream stream)
        {
            short length = ReadShort(stream);
            String str = String.Empty;
            if (length > 0)
                str = ReadUnicodeString(stream, length);
            return str;
        }

        /// <summary>
        /// length is a byte count, not a character count. "Hi" in UTF-16 is 48 00 69 00, so the
        /// zero second byte selects Unicode, while in UTF-8 it is 48 69. Write strips NUL
        /// characters, so its UTF-8 output has no zero byte and is always decoded as UTF-8 here.
        /// </summary>
        public static string ReadUnicodeString(Stream stream, short length)
        {
            String str = String.Empty;
            byte[] buf = Read(stream, length);
            if (buf != null && buf.Length > 0)
            {
                /* This is a bit of a nasty hack, but BitConverter has
                 * no provision for telling us this as a WCHAR. However
                 * it's an easy to infer by the fact that since UTF-16 is
                 * likely tied to the first char set of 255, and the
                 * value in a UTF-16 char will be less than 255, the
                 * next byte will be 0. */
                if (buf.Length > 1 && buf[1] == 0)
                    // WCHAR
                    str = Encoding.Unicode.GetString(buf);
                else
                    // UTF8
                    str = Encoding.UTF8.GetString(buf);
            }
            return str;
        }

        #endregion

        #region Writing

        /// <summary>
        /// True is written as 1 and false as 0, one byte each.
        /// </summary>
        public static void Write(Stream stream, bool value)
        {
            Write(stream, new[] { value ? (byte)1 : (byte)0 });
        }

        public static void Write(Stream stream, byte value)
        {
            Write(stream, new[] { value });
        }

        /// <summary>
        /// short, int and long go out as 2, 4 and 8 bytes, which ReadShort, ReadInt32 and ReadInt64
        /// read back.
        /// </summary>
        public static void Write(Stream stream, short value)
        {
            Write(stream, BitConverter.GetBytes(value));
        }

        public static void Write(Stream stream, int value)
        {
            Write(stream, BitConverter.GetBytes(value));
        }

        public static void Write(Stream stream, long value)
        {
            Write(stream, BitConverter.GetBytes(value));
        }

        /// <summary>
        /// Only Ticks is written, as 8 bytes, so the DateTime's Kind is not carried.
        /// </summary>
        public static void Write(Stream stream, DateTime value)
        {
            Write(stream, BitConverter.GetBytes(value.Ticks));
        }

        /// <summary>
        /// Writes the four parts from Decimal.GetBits as 16 bytes: the low, middle and high words
        /// of the integer value, then the sign and scale word.
        /// </summary>
        public static void Write(Stream stream, decimal value)
        {
            byte[] buf = new byte[16];
            int[] decBits = Decimal.GetBits(value);
            for (int i = 0; i < 4; i++)
                BitConverter.GetBytes(decBits[i]).CopyTo(buf, i * 4);
            Write(stream, buf);
        }

        /// <summary>
        /// Null is written as count -1 with no bytes, and empty text as count 0.
        /// </summary>
        public static void Write(Stream stream, string value)
        {
            if (value == null)
            {
                Write(stream, (short)-1);
                return;
            }
            // NUL characters break below, so do a quick replace with blank.
            value = value.Replace("\0", "");
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            int count = bytes.Length;
            // The count must fit in a short, so longer text is cut at a character boundary.
            if (count > short.MaxValue)
            {
                count = short.MaxValue;
                // UTF-8 continuation bytes have the form 10xxxxxx, so the cut steps back until
                // bytes[count] starts a character. If byte 32767 is the second byte of a two-byte
                // character, count becomes 32766 and that whole character is dropped.
                while (count > 0 && (bytes[count] & 0xC0) == 0x80)
                    count--;
            }
            Write(stream, (short)count);
            // No need to write zero bytes!
            if (count > 0)
                stream.Write(bytes, 0, count);
        }

        /// <summary>
        /// The fixed-size overloads above all end here.
        /// </summary>
        private static void Write(Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        #endregion

        /// <summary>
        /// Counts only printable ASCII from 33 to 126, so space (32) and control bytes are not
        /// treated as text.
        /// </summary>
        public static Boolean IsAsciiText(Byte value)
        {
            return value >= 33 && value <= 126;
        }

        /// <summary>
        /// For example, 65 gives "A" and 10 gives "0A".
        /// </summary>
        public static String DecodeByte(Byte value)
        {
            if (IsAsciiText(value))
                return new String((Char)value, 1);

            return GetHexValue(value);
        }

        /// <summary>
        /// Each byte becomes two hex digits and a space, including after the last byte, so { 0x3C,
        /// 0x0A } gives "3C 0A ".
        /// </summary>
        public static String GetHexValue(Byte[] buf)
        {
            var val = new StringBuilder();
            for (int i = 0; i < buf.Length; ++i)
            {
                val.Append(GetHexValue(buf[i] / 16));
                val.Append(GetHexValue(buf[i] % 16));
                val.Append(' ');
            }
            return val.ToString();
        }

        /// <summary>
        /// val / 16 and val % 16 are int, so these calls use the Int32 overload. For 60 they give 3
        /// and 12, which print as "3C".
        /// </summary>
        public static String GetHexValue(Byte val)
        {
            var hex = new StringBuilder();
            hex.Append(GetHexValue(val / 16));
            hex.Append(GetHexValue(val % 16));
            return hex.ToString();
        }

        /// <summary>
        /// Expects a digit value from 0 to 15. Values under 10 print as decimal digits, and 10 to
        /// 15 become 'A' to 'F' by adding to 65, the code of 'A'.
        /// </summary>
        public static String GetHexValue(Int32 val)
        {
            if (val < 10)
                return val.ToString();
            return new String((Char)(65 + (val - 10)), 1);
        }
    }
}
