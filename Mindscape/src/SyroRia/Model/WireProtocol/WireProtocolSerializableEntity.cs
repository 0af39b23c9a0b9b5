using System;
using System.IO;
using System.Text;

namespace Mindscape.SyroRia.Model.WireProtocol
{
    /// <summary>
    /// Base for everything read from the wire: primitive readers over a MemoryStream, using the
    /// little-endian layout of BitConverter on the usual platforms.
    /// </summary>
    public abstract class WireProtocolSerializableEntity
    {
        /// <summary>
        /// Read data from a MemoryStream.
        /// </summary>
        /// <param name="stream">Stream of data containing the bytes to read</param>
        /// <param name="length">Number of bytes to read</param>
        /// <param name="buffer">Using a cached byte array, it should already be zereod out for us</param>
        /// <returns>An array of the bytes that were read form the stream</returns>
        protected static byte[] Read(MemoryStream stream, int length, byte[] buffer=null)
        {
            try
            {
                // With a cached buffer passed in, the same array is returned and reused by the
                // next read of that type on this thread, so the result must be consumed at once.
                var result = buffer ?? new byte[length];

                // A short read is not detected: missing bytes stay zero in a cleared buffer, so a
                // truncated stream yields zeros instead of an error.
                stream.Read(result, 0, length);

                return result;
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
        /// Read a single byte from the end of the passed byte stream
        /// </summary>
        /// <param name="payload">TheMemoryStream containing the bytes to read</param>
        /// <returns>The read byte</returns>
        internal byte ReadByte(MemoryStream payload)
        {
            var bytes = Read(payload, 1, 
                                        ByteArrayCache.FetchCachePrimitiveData(ByteArrayCache.CachedDataTypes.Byte));

            // A failed read gives 0 rather than throwing, so callers cannot tell a zero byte from
            // a missing one.
            return bytes != null && bytes.Length > 0 ? bytes[0] : (byte)0;
        }

        /// <summary>
        /// Read a single boolean from the end of the passed byte stream
        /// </summary>
        /// <param name="payload">The binary data containing the byte to read</param>
        /// <returns>The read boolean</returns>
        internal bool ReadBoolean(MemoryStream payload)
        {
            var bytes = Read(payload, 1,
                                        ByteArrayCache.FetchCachePrimitiveData(ByteArrayCache.CachedDataTypes.Boolean));

            return bytes != null && bytes.Length > 0 && BitConverter.ToBoolean(bytes, 0);
        }

        /// <summary>
        /// Read a 2-byte integer from the end of the passed byte stream
        /// </summary>
        /// <param name="payload">The binary data containing the bytes to read</param>
        /// <returns>The read integer</returns>
        internal short ReadShort(MemoryStream payload)
        {
            var bytes = Read(payload, 2,
                                        ByteArrayCache.FetchCachePrimitiveData(ByteArrayCache.CachedDataTypes.Short));

            return bytes != null && bytes.Length > 0 ? BitConverter.ToInt16(bytes, 0) : (short)0;
        }

        /// <summary>
        /// Read a 2-byte unsigned integer from the end of the passed byte array
        /// </summary>
        /// <param name="payload">The binary data containing the bytes to read</param>
        /// <returns>The read integer</returns>
        internal ushort ReadUShort(MemoryStream payload)
        {
            var bytes = Read(payload, 2,
                                        ByteArrayCache.FetchCachePrimitiveData(ByteArrayCache.CachedDataTypes.UShort));

            return bytes != null && bytes.Length > 0 ? BitConverter.ToUInt16(bytes, 0) : (ushort)0;
        }

        internal int ReadInt32(MemoryStream payload)
        {
            var bytes = Read(payload, 4,
                                        ByteArrayCache.FetchCachePrimitiveData(ByteArrayCache.CachedDataTypes.Int32));

            return bytes != null && bytes.Length > 0 ? BitConverter.ToInt32(bytes, 0) : 0;
        }

        internal long ReadInt64(MemoryStream payload)
        {
            var bytes = Read(payload, 8,
                                        ByteArrayCache.FetchCachePrimitiveData(ByteArrayCache.CachedDataTypes.Int64));

            return bytes != null && bytes.Length > 0 ? BitConverter.ToInt64(bytes, 0) : 0L;
        }

        /// <summary>
        /// Read a unsigned 8-byte integer from the end of the passed byte array
        /// </summary>
        /// <param name="payload">The binary data containing the bytes to read</param>
        /// <returns>The read integer</returns>
        internal ulong ReadUInt64(MemoryStream payload)
        {

            var bytes = Read(payload, 8,
                                        ByteArrayCache.FetchCachePrimitiveData(ByteArrayCache.CachedDataTypes.UInt64));

            return bytes != null && bytes.Length > 0 ? BitConverter.ToUInt64(bytes, 0) : 0ul;

        }

        /// <summary>
        /// Read an 8-bit ascii string from the end of the passed byte array.
        /// Note the first is the length (8-bit).
        /// </summary>
        /// <param name="payload">The binary data containing the bytes to read</param>
        /// <returns>The read string</returns>
        internal string ReadShortAsciiString(MemoryStream payload)
        {
            // The length byte caps these strings at 255 characters.
            var length = ReadByte(payload);
            var result = string.Empty;

            if (length > 0)
            {
                var buffer = ByteArrayCache.FetchCacheStringData(ByteArrayCache.CachedDataTypes.ShortASCIIString, length);
                var data = Read(payload, length, buffer);

                if (data != null && data.Length > 0)
                {
                    result = Encoding.ASCII.GetString(data, 0, length);
                }
            }

            return result;
        }

        /// <summary>
        /// Read a 16-bit ascii string from the end of the passed byte array. 
        /// Note the first 2 bytes is the encoding type, and the second the length (16-bit).
        /// </summary>
        /// <param name="payload">The binary data containing the bytes to read</param>
        /// <returns>The read string</returns>
        internal string ReadAsciiString(MemoryStream payload)
        {
            // A negative length from the wire is treated the same as zero and gives an empty
            // string.
            var length = ReadShort(payload);
            var result = string.Empty;

            if (length > 0)
            {
                var buffer = ByteArrayCache.FetchCacheStringData(ByteArrayCache.CachedDataTypes.ASCIIString, length);
                var data = Read(payload, length, buffer);

                if (data != null && data.Length > 0)
                {
                    result = Encoding.ASCII.GetString(data, 0, length);
                }
            }

            return result;
        }

        /// <summary>
        /// Read a UTF16 encoded string from the end of the passed byte array.
        /// Note the first 2 bytes is the length (16-bit).
        /// </summary>
        /// <param name="payload">The binary data containing the bytes to read</param>
        /// <returns>The read string</returns>
        internal string ReadUnicodeString(MemoryStream payload)
        {
            var length = ReadShort(payload);
            var result = string.Empty;

            if (length > 0)
            {
                result = ReadUnicodeString(payload, length);
            }

            return result;
        }

        /// <summary>
        /// Read a specific number of UTF16 encoded bytes from the payload
        /// </summary>
        /// <param name="payload">The stream of binary data containing the buffer to read from</param>
        /// <param name="length">The length requested.</param>
        internal string ReadUnicodeString(MemoryStream payload, short length)
        {
            var result = string.Empty;

            var buffer = ByteArrayCache.FetchCacheStringData(ByteArrayCache.CachedDataTypes.UnicodeString, length);
            var data = Read(payload, length, buffer);

            if (data != null && data.Length > 0)
            {
                // Guesses the encoding: a zero second byte is taken as UTF-16 little-endian, for
                // example "A" as 41 00; anything else is decoded as UTF-8.
                if (data.Length > 1 && data[1] == 0)
                {
                    result = Encoding.Unicode.GetString(data, 0, length);
                }
                else
                {
                    result = Encoding.UTF8.GetString(data, 0, length);
                }
            }

            return result;
        }

        internal string ReadEncodedString(MemoryStream payload)
        {
            // Layout is a one-byte encoding tag, then a two-byte byte count, then the bytes.
            var encoding = (EncodingType)ReadByte(payload);
            var length = ReadShort(payload);
            var result = string.Empty;

            if (length > 0)
            {
                var buffer = ByteArrayCache.FetchCacheStringData(ByteArrayCache.CachedDataTypes.UnicodeString, length);
                var data = Read(payload, length, buffer);

                switch (encoding)
                {
                    case EncodingType.UTF7:
                        result = Encoding.UTF7.GetString(data, 0, length);
                        break;
                    case EncodingType.UTF8:
                        result = Encoding.UTF8.GetString(data, 0, length);
                        break;
                    case EncodingType.UTF32:
                        result = Encoding.UTF32.GetString(data, 0, length);
                        break;
                    case EncodingType.ASCII:
                        result = Encoding.ASCII.GetString(data, 0, length);
                        break;
                    case EncodingType.BigEndianUnicode:
                        result = Encoding.BigEndianUnicode.GetString(data, 0, length);
                        break;
                    case EncodingType.Unicode:
                    // Unknown encoding tags fall back to UTF-16 little-endian.
                    default:
                        result = Encoding.Unicode.GetString(data, 0, length);
                        break;
                }
            }

            return result;
        }
    }
}
