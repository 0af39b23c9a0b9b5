using System;
using System.IO;
using Mindscape.SyroRia.Model.WireProtocol.Commands;

namespace Mindscape.SyroRia.Model.WireProtocol.ExtendedCommands
{
    /// <summary>
    /// Reports an incoming HTTP request: header, Unicode URL, short ASCII verb, two-byte status,
    /// eight-byte duration.
    /// </summary>
    public class HttpIncomingRequestInformationCommand : CommandBase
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
        /// Parse the binary message payload and extract the Http Incoming Request information
        /// </summary>
        /// <param name="payload">A byte stream of body of the binary message</param>
        /// <returns>An instance of this message that contains the parsed values</returns>
        public override ICommand Parse(byte[] payload)
        {
            // The first two bytes hold the total message length, checked against the minimum
            // before any field is read.
            var payloadLength = BitConverter.ToInt16(payload, 0);
            ThrowOnLengthMismatch(MinimumPayloadLength, payloadLength);

            using (var stream = new MemoryStream(payload))
            {
                ParseHeader(stream);
                
                // Field order must match the sender exactly; there are no tags, so any reorder
                // shifts every later field.
                Url = ReadUnicodeString(stream);
                HttpVerb = ReadShortAsciiString(stream);
                StatusCode = ReadUShort(stream);
                Duration = ReadInt64(stream);
            }

            return this;
        }

        public override string ToString()
        {
            return string.Format("{0} HTTP Incoming Request Information: {1} - {2} - {3} - Duration = {4}", base.ToString(), Url, HttpVerb, StatusCode, Duration);
        }
    }
}
