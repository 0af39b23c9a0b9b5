namespace Mindscape.Elrolix.APM.Utilities
{
    /// <summary>
    /// Static entry to the CRC-32C tables of <see cref="Crc32CProxy"/>, built once.
    /// </summary>
    public static class Crc32CAlgorithm
    {
        private static readonly Crc32CProxy Proxy = new Crc32CProxy();

        public static uint Compute(byte[] input, int offset, int length)
        {
            return Proxy.Append(0, input, offset, length);
        }
    }
}
