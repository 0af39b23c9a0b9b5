/*
 * Serializes a trace's call list into two byte sections, one for ProfiledMethodCall entries and
 * one for ProfiledExceptionCall entries. Each section starts with a two-byte count and then one
 * record per call, written in list order. The buffer size is computed before writing and index
 * walks through it. Each index step must equal the width of the value just copied, or records
 * would overlap or run past the array. With no calls of the matching type, EmptyHeader is returned
 * instead of a new buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix4Net.Attributes;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
    /// <summary>
    /// Version 4 of the TraceDetailsWriter
    /// </summary>
    /// <seealso cref="Mindscape.Elrolix.APM.Messages.Converters.TraceDetailsWriterVersionThree" />
    [DoNotProfile]
    public class TraceDetailsWriterVersionFour : TraceDetailsWriterVersionThree
    {
        /// <summary>
        /// Writes the method calls.
        /// </summary>
        /// <param name="details">The details.</param>
        /// <returns></returns>
        public override byte[] WriteMethodCalls(ITraceDetails details)
        {
            // A null list is handled the same way as a list with no method calls.
            if (details.Calls == null)
            {
                return EmptyHeader;
            }
            // OfType keeps only method calls and drops null entries, so exception calls in the
            // same list are left for WriteExceptionCalls.
            List<ProfiledMethodCall> calls = details.Calls.OfType<ProfiledMethodCall>().ToList();
            if (calls.Count == 0)
            {
                return EmptyHeader;
            }
            // Each record is a fixed 75 bytes: six 4-byte fields, six 8-byte fields, one byte for
            // IsTail and a two-byte zero. Three calls need 2 + 225 = 227 bytes.
            byte[] result = new byte[2 + 75 * calls.Count];
            BitConverter.GetBytes((short)calls.Count).CopyTo(result, 0);
            int index = 2;
            foreach (ProfiledMethodCall call in calls)
            {
                BitConverter.GetBytes(call.Id)
                    .CopyTo(result, index);
                index += 4;
                BitConverter.GetBytes(call.ParentId)
                    .CopyTo(result, index);
                index += 4;

                BitConverter.GetBytes(call.Timestamp)
                    .CopyTo(result, index);
                index += 8;
                BitConverter.GetBytes(call.Duration)
                    .CopyTo(result, index);
                index += 8;

                BitConverter.GetBytes(call.InstanceId)
                    .CopyTo(result, index);
                index += 8;
                BitConverter.GetBytes(call.FunctionId)
                    .CopyTo(result, index);
                index += 4;
                BitConverter.GetBytes((Int32)call.Source)
                    .CopyTo(result, index);
                index += 4;
                BitConverter.GetBytes(call.ErrorCount)
                    .CopyTo(result, index);
                index += 4;
                BitConverter.GetBytes(call.InstanceCount)
                    .CopyTo(result, index);
                index += 4;
                BitConverter.GetBytes(call.MinDuration)
                    .CopyTo(result, index);
                index += 8;
                BitConverter.GetBytes(call.MaxDuration)
                    .CopyTo(result, index);
                index += 8;
                BitConverter.GetBytes(call.ProcessingDuration)
                    .CopyTo(result, index);
                index += 8;
                // A bool converts to a single byte, so the step here is one.
                BitConverter.GetBytes(call.IsTail)
                    .CopyTo(result, index);
                index++;
                // Every record ends with a two-byte zero, which keeps each record at 75 bytes.
                BitConverter.GetBytes((short)0)
                    .CopyTo(result, index);
                index += 2;
            }
            return result;
        }

        /// <summary>
        /// Writes the exception calls.
        /// </summary>
        /// <param name="details">The details.</param>
        /// <returns></returns>
        public override byte[] WriteExceptionCalls(ITraceDetails details)
        {
            if (details.Calls == null)
            {
                return EmptyHeader;
            }
            // Same filtering as for method calls, here keeping only exception calls.
            List<ProfiledExceptionCall> calls = details.Calls.OfType<ProfiledExceptionCall>().ToList();
            if (calls.Count == 0)
            {
                return EmptyHeader;
            }
            // The fixed part is 38 bytes per call: three 4-byte fields, three 8-byte fields and a
            // 2-byte length. Under ASCII each correlation id character adds one more byte. Two
            // calls with ids "abc" and null need 2 + 76 + 3 = 81 bytes.
            byte[] result = new byte[2 + 38 * calls.Count + calls.Sum(call => String.IsNullOrEmpty(call.CorrelationId) ? 0 : call.CorrelationId.Length)];
            BitConverter.GetBytes((short)calls.Count).CopyTo(result, 0);
            int index = 2;
            foreach (ProfiledExceptionCall call in calls)
            {
                BitConverter.GetBytes(call.Id)
                    .CopyTo(result, index);
                index += 4;
                BitConverter.GetBytes(call.ParentId)
                    .CopyTo(result, index);
                index += 4;

                BitConverter.GetBytes(call.Timestamp)
                    .CopyTo(result, index);
                index += 8;
                BitConverter.GetBytes(call.Duration)
                    .CopyTo(result, index);
                index += 8;

                BitConverter.GetBytes(call.ExceptionId)
                    .CopyTo(result, index);
                index += 4;
                BitConverter.GetBytes(call.InstanceId)
                    .CopyTo(result, index);
                index += 8;

                // The length slot tells null (-1) apart from empty (0); in both cases no
                // characters are written.
                if (String.IsNullOrEmpty(call.CorrelationId))
                {
                    BitConverter.GetBytes(
                        (call.CorrelationId == null) ? (short)-1 : (short)0)
                        .CopyTo(result, index);
                    index += 2;
                }
                else
                {
                    BitConverter.GetBytes(
                        (short)call.CorrelationId.Length)
                        .CopyTo(result, index);
                    index += 2;
                    // Characters follow the length directly. Index moves by the character count
                    // because ASCII writes one byte per character.
                    Encoding.ASCII.GetBytes(call.CorrelationId)
                        .CopyTo(result, index);
                    index += call.CorrelationId.Length;
                }
            }
            return result;
        }
    }
}
