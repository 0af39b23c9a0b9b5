using System;
using System.Collections.Generic;
using System.IO;
using K4os.Compression.LZ4;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Compressed
{
    /// <summary>
    /// The upload unit of /traces/bulk and of local .package files: a 4-byte bundle count, then
    /// each bundle's own ToBytes() behind a 4-byte length, the whole LZ4-compressed (LZ4Pickler).
    /// </summary>
    public static class CompressedTracePackage
    {
        public static byte[] Compress(List<DetailsBundle> bundles)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(bundles.Count);
                foreach (var bundle in bundles)
                {
                    var data = bundle.ToBytes();
                    writer.Write(data.Length);
                    writer.Write(data);
                }

                writer.Flush();
                return LZ4Pickler.Pickle(stream.ToArray());
            }
        }

        /// <summary>
        /// Reads a package back with DetailsBundle.Parse; a bundle that does not parse is null in
        /// the list.
        /// </summary>
        public static List<DetailsBundle> Decompress(byte[] package)
        {
            var bundles = new List<DetailsBundle>();
            using (var reader = new BinaryReader(new MemoryStream(LZ4Pickler.Unpickle(package))))
            {
                var count = reader.ReadInt32();
                for (var i = 0; i < count; i++)
                {
                    bundles.Add(DetailsBundle.Parse(reader.ReadBytes(reader.ReadInt32())));
                }
            }

            return bundles;
        }
    }
}
