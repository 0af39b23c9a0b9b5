using System;
using System.Collections.Generic;
using System.Text;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix4Net.Attributes;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
    /// <summary>
    /// Version 5 of the TraceDetails Writer
    /// </summary>
    /// <seealso cref="Mindscape.Elrolix.APM.Messages.Converters.TraceDetailsWriterVersionFour" />
    [DoNotProfile]
    public class TraceDetailsWriterVersionFive : TraceDetailsWriterVersionFour
    {
        /// <summary>
        /// Writes the header.
        /// </summary>
        /// <param name="details">The details.</param>
        /// <returns></returns>
        public override byte[] WriteHeader(ITraceDetails details)
        {
            // The fixed part is 47 bytes: 1 kind byte, 44 bytes of numeric fields and 2 bytes of
            // key length. A 10-character key gives 57 bytes. ASCII writes one byte per character,
            // so Length matches the encoded size.
            byte[] result = new byte[ 47 + (String.IsNullOrEmpty(details.ApiKey) ? 0 : details.ApiKey.Length)];
            if (details is HttpTraceDetails)
            {
                // The short is 2 bytes, but index restarts at 1, so its second byte is overwritten
                // by the process id. Only the low byte survives as the kind flag.
                BitConverter.GetBytes(
                    (short) 1)
                    .CopyTo(result, 0);
            }
            else
            {
                BitConverter.GetBytes(
                    (short) 0)
                    .CopyTo(result, 0);
            }
            int index = 1;
            BitConverter.GetBytes(details.ProcessId)
                .CopyTo(result, index);
            index += 4;
            BitConverter.GetBytes(details.ThreadId)
                .CopyTo(result, index);
            index += 4;
            BitConverter.GetBytes(details.SequenceNo)
                .CopyTo(result, index);
            index += 4;

            BitConverter.GetBytes(details.Timestamp.Ticks)
                .CopyTo(result, index);
            index += 8;
            BitConverter.GetBytes(details.Frequency)
                .CopyTo(result, index);
            index += 8;
            BitConverter.GetBytes((details.EntryPoint == null ? 0 : details.EntryPoint.Id))
                .CopyTo(result, index);
            index += 4;

            BitConverter.GetBytes((int)details.TerminationReason)
                .CopyTo(result, index);
            index += 4;

            // ThreadingStyle and OwnerThreadId are placed before the key length, so the key length
            // sits at byte 45 here.
            BitConverter.GetBytes((int)details.ThreadingStyle)
                .CopyTo(result, index);
            index += 4;
            BitConverter.GetBytes(details.OwnerThreadId)
                .CopyTo(result, index);
            index += 4;

            // A length of -1 marks a null key and 0 marks an empty one. In both cases no key bytes
            // follow.
            if (String.IsNullOrEmpty(details.ApiKey))
            {
                BitConverter.GetBytes(
                    (details.ApiKey == null) ? (short)-1 : (short)0)
                    .CopyTo(result, index);
            }
            else
            {                
                BitConverter.GetBytes((short)details.ApiKey.Length)
                    .CopyTo(result, index);
                index += 2;
                Encoding.ASCII.GetBytes(details.ApiKey)
                    .CopyTo(result, index);
            }

            return result;
        }
    }
}
