using System;
using System.IO;
using Mindscape.SyroRia.Model.WireProtocol.Commands;

namespace Mindscape.SyroRia.Model.WireProtocol.ExtendedCommands
{
    /// <summary>
    /// Reports one database query. The four strings each carry their own encoding tag and length.
    /// </summary>
    public class SqlInformationCommand : CommandBase
    {
        private const int MinimumPayloadLength = 39;

        /// <summary>
        /// Get or set the name of the DataProvider that originated the invocation of the query.
        /// </summary>
        public string DataProvider { get; set; }

        /// <summary>
        /// Get or set the Hostname (or the Data Source property of the DbConnection) of the database where the query is executing.
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// Get or set the Database (or the IntialCatalog property of the DbConnection) that contains the queries.
        /// </summary>
        public string Database { get; set; }

        /// <summary>
        /// Get ot set the actual text of the query.
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// Get or set the duration of the query call.
        /// </summary>
        public long Duration { get; set; }

        /// <summary>
        /// Parse the binary message payload and extract an instance of the message.
        /// </summary>
        /// <param name="payload">A byte stream of body of the binary message</param>
        /// <returns>An instance of this message that contains the parsed values</returns>
        public override ICommand Parse(byte[] payload)
        {
            // Minimum is the 19-byte header, four three-byte string prefixes and the eight-byte
            // duration: 19 + 12 + 8 = 39.
            var payloadLength = BitConverter.ToInt16(payload, 0);
            ThrowOnLengthMismatch(MinimumPayloadLength, payloadLength);

            using (var stream = new MemoryStream(payload))
            {
                ParseHeader(stream);

                // Read in wire order; Duration comes after the variable-length query, so its
                // position depends on every string before it.
                DataProvider = ReadEncodedString(stream);
                Host = ReadEncodedString(stream);
                Database = ReadEncodedString(stream);
                Query = ReadEncodedString(stream);
                Duration = ReadInt64(stream);
            }

            return this;
        }

        public override string ToString()
        {
            return string.Format("{0} SQL Information: {1} - {2} - {3} - '{4}' - Duration = {5}", base.ToString(), DataProvider, Host, Database, Query, Duration);
        }

    }
}
