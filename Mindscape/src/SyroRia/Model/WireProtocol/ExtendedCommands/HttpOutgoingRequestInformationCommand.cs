using System;
using System.IO;
using Mindscape.SyroRia.Model.WireProtocol.Commands;

namespace Mindscape.SyroRia.Model.WireProtocol.ExtendedCommands
{
    /// <summary>
    /// Same layout as the incoming request message; only the message type differs.
    /// </summary>
    public class HttpOutgoingRequestInformationCommand : CommandBase
    {
        private const int MinimumPayloadLength = 32;

        /// <summary>
        /// Get or set the URL the message was sent to.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Get or set the HTTP Verb the message was sent with e.g. GET, POST, etc
        /// </summary>
        public string HttpVerb { get; set; }

        /// <summary>
        /// Get ot set the HTTP Status Code the response was given
        /// </summary>
        public ushort StatusCode { get; set; }

        /// <summary>
        /// Get or set the duration of the entire http request
        /// </summary>
        public long Duration { get; set; }


        /// <summary>
        /// Parse the binary message payload and extract the Http Outgoing Request information
        /// </summary>
        /// <param name="payload">A byte stream of body of the binary message</param>
        /// <returns>An instance of this message that contains the parsed values</returns>
        public override ICommand Parse(byte[] payload)
        {
            // The declared length must be at least 32 bytes, or InvalidDataException is thrown.
            var payloadLength = BitConverter.ToInt16(payload, 0);
            ThrowOnLengthMismatch(MinimumPayloadLength, payloadLength);

            using (var stream = new MemoryStream(payload))
            {
                ParseHeader(stream);

                Url = ReadUnicodeString(stream);
                HttpVerb = ReadShortAsciiString(stream);
                StatusCode = ReadUShort(stream);
                Duration = ReadInt64(stream);
            }

            return this;
        }

        public override string ToString()
        {
            return string.Format("{0} HTTP Outgoing Request Information: {1} - {2} - {3} - Duration = {4}", base.ToString(), Url, HttpVerb, StatusCode, Duration);
        }
    }
}
