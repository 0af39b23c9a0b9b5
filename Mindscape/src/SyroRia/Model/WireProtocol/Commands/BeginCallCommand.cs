/*
 * Decodes a method-entry message. After the shared 19-byte header it reads a 4-byte function id,
 * an 8-byte instance id, a one-byte argument count and that many length-prefixed VariableInfo
 * arguments. The parsed command can then become a ProfiledMethodCall, with its arguments converted
 * to the binary message form, or be printed for debugging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mindscape.Elrolix.APM.Messages.Binary;
using System.Text;
using Mindscape.SyroRia.Model.Conversion;

namespace Mindscape.SyroRia.Model.WireProtocol.Commands
{
    public class BeginCallCommand : CommandBase
    {
        /// <summary>
        /// 19 header bytes + 4 function id + 8 instance id + 1 argument count = 32, the smallest
        /// valid message, which has no arguments.
        /// </summary>
        private const int MinimumPayloadLength = 32;

        public List<VariableInfo> Arguments { get; private set; }

        public BeginCallCommand()
        {
            Arguments = new List<VariableInfo>();
        }

        /// <summary>
        /// Get or set the FunctionID, this is used to look up the failure details
        /// </summary>
        public int FunctionId { get; set; }

        public ulong InstanceId { get; set; }

        public override ICommand Parse(byte[] payload)
        {
            // The first two bytes hold the declared total length, and it is checked before any
            // stream reading starts.
            var payloadLength = BitConverter.ToInt16(payload, 0);
            ThrowOnLengthMismatch(MinimumPayloadLength, payloadLength);

            using (var stream = new MemoryStream(payload))
            {
                ParseHeader(stream);

                FunctionId = ReadInt32(stream);
                InstanceId = ReadUInt64(stream);
                byte argumentCount = ReadByte(stream);

                for (var i = 0; i < argumentCount; i++)
                {
                    var argLength = ReadShort(stream);
                    // Each argument's 2-byte length is used only for this bound check: the
                    // position after it plus that length must not exceed the declared payload
                    // length. For example, position 40 with length 30 needs a payload length of at
                    // least 70. VariableInfo.Parse then reads the argument by its own type rules.
                    ThrowOnLengthMismatch(stream.Position + argLength, payloadLength);
                    Arguments.Add(VariableInfo.Parse(stream));
                }
            }

            return this;
        }

        public ProfiledMethodCall GetProfiledMethodCall()
        {
          
            var call = new ProfiledMethodCall()
            {
                FunctionId = FunctionId,
                InstanceId = InstanceId,
                Timestamp = Timestamp
            };

            // call.Arguments is assigned only when there is at least one argument.
            if (Arguments != null && Arguments.Count > 0)
            {
                call.Arguments = new List<Mindscape.Elrolix.APM.Messages.Binary.VariableInfo>();

                foreach (var argument in Arguments)
                {
                    call.Arguments.Add(VariableInfoConverter.ConvertToBinary(argument));
                }
            }

            return call;
        }

        public override string ToString()
        {
            return string.Format("{0}[BEGIN] {1}{2} {3}", base.ToString(), FunctionId, 
                    InstanceId != 0 ? string.Format(" (instance: {0})", InstanceId) : string.Empty, 
                    DebugPrintArguments(Arguments));
        }

        private string DebugPrintArguments(List<VariableInfo> arguments)
        {
            if (arguments == null || arguments.Count == 0)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();

            for (int i = 0; i < arguments.Count; i++)
            {
                builder.Append(DebugPrintVariable(arguments[i]));

                if (i < arguments.Count - 1)
                {
                    builder.Append(", ");
                }
            }

            return builder.ToString();
        }

    }
}
