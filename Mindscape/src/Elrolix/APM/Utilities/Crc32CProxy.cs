/*
 * Computes CRC-32C, the Castagnoli checksum, with the reflected polynomial 0x82F63B78. Sixteen
 * 256-entry lookup tables let each loop step fold in 16 input bytes. The constructor fills the
 * tables once per instance. Append can be called repeatedly, passing each result back in, to
 * checksum data that arrives in pieces.
 */
namespace Mindscape.Elrolix.APM.Utilities
{
    internal class Crc32CProxy
    {
        private const uint Poly = 0x82f63b78;

        /// <summary>
        /// Sixteen tables of 256 entries sit one after another, so table t starts at t*256.
        /// </summary>
        private readonly uint[] _table = new uint[16*256];

        internal Crc32CProxy()
        {
            Init(Poly);
        }

        /// <summary>
        /// Table 0 is the usual byte-at-a-time table. Table t shifts eight more bits per step,
        /// giving byte i followed by t zero bytes, for a byte sitting t places before the end of a
        /// 16-byte block.
        /// </summary>
        protected void Init(uint polynomial)
        {
            var table = _table;
            for (uint i = 0; i < 256; i++)
            {
                var res = i;
                for (var t = 0; t < 16; t++)
                {
                    for (var k = 0; k < 8; k++) res = ((res & 1) == 1) ? polynomial ^ (res >> 1) : (res >> 1);
                    table[(t * 256) + i] = res;
                }
            }
        }

        /// <summary>
        /// Pass crc 0 for new data. The value is inverted on entry and on return, so a previous
        /// result passed back in resumes the checksum. A length of 0 returns crc unchanged.
        /// </summary>
        public uint Append(uint crc, byte[] input, int offset, int length)
        {
            var crcLocal = uint.MaxValue ^ crc;
            var table = _table;

            while (length >= 16)
            {
                var a = table[(3*256) + input[offset+12]]
                    ^ table[(2*256) + input[offset+13]]
                    ^ table[(1*256) + input[offset+14]]
                    ^ table[(0*256) + input[offset+15]];

                var b = table[(7*256) + input[offset+8]]
                    ^ table[(6*256) + input[offset+9]]
                    ^ table[(5*256) + input[offset+10]]
                    ^ table[(4*256) + input[offset+11]];

                var c = table[(11*256) + input[offset+4]]
                    ^ table[(10*256) + input[offset+5]]
                    ^ table[(9*256) + input[offset+6]]
                    ^ table[(8*256) + input[offset+7]];

                // Only the first four bytes of a block are mixed with the running CRC. The first
                // byte uses table 15 because 15 bytes follow it.
                var d =  table[(15*256) + ((byte)crcLocal ^ input[offset])]
                    ^ table[(14*256) + ((byte)(crcLocal >> 8) ^ input[offset+1])]
                    ^ table[(13*256) + ((byte)(crcLocal >> 16) ^ input[offset+2])]
                    ^ table[(12*256) + ((crcLocal >> 24) ^ input[offset+3])];

                crcLocal = d ^ c ^ b ^ a;
                offset += 16;
                length -= 16;
            }

            // The remaining 0 to 15 bytes go through table 0 one at a time.
            while(--length >= 0)
                crcLocal = table[(byte)(crcLocal ^ input[offset++])] ^ crcLocal >> 8;

            return crcLocal ^ uint.MaxValue;
        }
    }
}
