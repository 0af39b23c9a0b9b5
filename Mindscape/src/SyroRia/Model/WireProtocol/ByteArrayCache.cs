using System;
using System.Threading;

namespace Mindscape.SyroRia.Model.WireProtocol
{
    /// <summary>
    /// Hands out one scratch array per data type per thread, so concurrent readers never share a
    /// buffer and repeated reads allocate nothing. A returned array is only valid until the same
    /// thread fetches that type again.
    /// </summary>
    public static class ByteArrayCache
    {
        /// <summary>
        /// Each primitive has its own array, so a value read into one type's buffer is not wiped
        /// when another type is fetched.
        /// </summary>
        private static ThreadLocal<byte[]> ByteCache = new ThreadLocal<byte[]>(() => new byte[1]);
        private static ThreadLocal<byte[]> BooleanCache = new ThreadLocal<byte[]>(() => new byte[1]);
        private static ThreadLocal<byte[]> ShortCache = new ThreadLocal<byte[]>(() => new byte[2]);
        private static ThreadLocal<byte[]> UShortCache = new ThreadLocal<byte[]>(() => new byte[2]);
        private static ThreadLocal<byte[]> Int32Cache = new ThreadLocal<byte[]>(() => new byte[4]);
        private static ThreadLocal<byte[]> Int64Cache = new ThreadLocal<byte[]>(() => new byte[8]);
        private static ThreadLocal<byte[]> UInt64Cache = new ThreadLocal<byte[]>(() => new byte[8]);
        /// <summary>
        /// String buffers start at 100 bytes and only ever grow, so one long string keeps its
        /// larger array for the life of the thread.
        /// </summary>
        private static ThreadLocal<byte[]> ShortASCIIStringCache = new ThreadLocal<byte[]>(() => new byte[100]);
        private static ThreadLocal<byte[]> ASCIIStringCache = new ThreadLocal<byte[]>(() => new byte[100]);
        private static ThreadLocal<byte[]> UnicodeStringCache = new ThreadLocal<byte[]>(() => new byte[100]);


        public enum CachedDataTypes
        {
            Byte,
            Boolean,
            Short,
            UShort,
            Int32,
            Int64,
            UInt64,
            ShortASCIIString,
            ASCIIString,
            UnicodeString
        }

        /// <summary>
        /// Fetch a cached array for the given data type
        /// </summary>
        /// <param name="dataType">Type of data that would be written to the byte array</param>
        /// <remarks>We are using a thread-local cache because the Read() method used to take a buffer and it would write into it.</remarks>
        internal static byte[] FetchCachePrimitiveData(CachedDataTypes dataType)
        {
            byte[] buffer;

            // String types are rejected here; they must go through FetchCacheStringData, which can
            // grow the buffer.
            switch (dataType)
            {
                case CachedDataTypes.Byte:
                    buffer = ByteCache.Value;
                    break;
                case CachedDataTypes.Boolean:
                    buffer = BooleanCache.Value;
                    break;
                case CachedDataTypes.Short:
                    buffer = ShortCache.Value;
                    break;
                case CachedDataTypes.UShort:
                    buffer = UShortCache.Value;
                    break;
                case CachedDataTypes.Int32:
                    buffer = Int32Cache.Value;
                    break;
                case CachedDataTypes.Int64:
                    buffer = Int64Cache.Value;
                    break;
                case CachedDataTypes.UInt64:
                    buffer = UInt64Cache.Value;
                    break;
                default:
                    throw new InvalidOperationException(string.Format("FetchCachedData - Unsupported 'CachedDataType' supplied {0}", dataType));
            }

            // We need to make sure the cached data we pass in is in a 'clean' state. 
            // That means we need to clear anything that was there from a previous usage
            Array.Clear(buffer, 0, buffer.Length);

            return buffer;
        }

        /// <summary>
        /// Fetch a cached array for the given data type and which has a capacity to 
        /// accommodate the length of the strings to be read
        /// </summary>
        /// <param name="dataType">Type of data that would be written to the byte array</param>
        /// <param name="expectedLength">Expected length of the string data that would be read and hence would be copied into buffer</param>
        /// <remarks>We are using a thread-local cache because the Read() method used to take a buffer and it would write into it.</remarks>
        internal static byte[] FetchCacheStringData(CachedDataTypes dataType, int expectedLength)
        {
            byte[] buffer;

            switch (dataType)
            {
                case CachedDataTypes.ShortASCIIString:
                    buffer = ShortASCIIStringCache.Value;

                    // The buffer may end up longer than the request, so callers must decode only
                    // the first expectedLength bytes rather than the whole array.
                    if (buffer.Length < expectedLength)
                    {
                        ShortASCIIStringCache.Value = buffer = new byte[expectedLength];
                    }
                    break;
                case CachedDataTypes.ASCIIString:
                    buffer = ASCIIStringCache.Value;

                    if (buffer.Length < expectedLength)
                    {
                        ASCIIStringCache.Value = buffer = new byte[expectedLength];
                    }

                    break;
                case CachedDataTypes.UnicodeString:
                    buffer = UnicodeStringCache.Value;

                    if (buffer.Length < expectedLength)
                    {
                        UnicodeStringCache.Value = buffer = new byte[expectedLength];
                    }
                    break;
                default:
                    throw new InvalidOperationException(string.Format("FetchCacheStringData - Unsupported 'CachedDataType' supplied {0}", dataType));
            }

            // We need to make sure the cached data we pass in is in a 'clean' state. 
            // That means we need to clear anything that was there from a previous usage
            Array.Clear(buffer, 0, buffer.Length);

            return buffer;
        }
    }
}
