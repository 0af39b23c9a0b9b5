/*
 * Builds a trace header of 55 bytes plus the ApiKey text, carrying TerminationReason,
 * ThreadingStyle, OwnerThreadId and Duration alongside the process, thread, timing and entry point
 * fields; every other section comes from the inherited writers. Fields are copied at an offset
 * that advances after each write, so inserting a field needs a matching size in the allocation and
 * a write in the same position.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix4Net.Attributes;
using System;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
  [DoNotProfile]
  public class TraceDetailsWriterVersionSix : TraceDetailsWriterVersionFive
  {
    /// <summary>
    /// Writes the header.
    /// </summary>
    /// <param name="details"></param>
    /// <returns></returns>
    public override byte[] WriteHeader(ITraceDetails details)
    {
      // The fixed part is 55 bytes: the flag at 0, ProcessId at 1, ThreadId at 5, SequenceNo at 9,
      // ticks at 13, Frequency at 21, the entry point at 29, TerminationReason at 33,
      // ThreadingStyle at 37, OwnerThreadId at 41, Duration at 45, the key length at 53 and the
      // key text from 55.
      var buff = new byte[1 +       // TraceDetails/HttpTraceDetails flag
                          4 +         // ProcessId
                          4 +         // ThreadId
                          4 +         // SequenceNo
                          8 +         // Timestamp
                          8 +         // Frequency
                          4 +         // EntryPoint call id
                          4 +         // TerminationReason
                          4 +         // ThreadingStyle
                          4 +         // OwnerThreadId
                          8 +         // Duration
                          2 + (string.IsNullOrEmpty(details.ApiKey) ? 0 : details.ApiKey.Length)];
      // ApiKey

      if(details is HttpTraceDetails)
      {
        // The 2-byte short spills into index 1, which the ProcessId write then overwrites, leaving
        // a 1-byte flag.
        BitConverter.GetBytes((short)(1)).CopyTo(buff, 0);
      }
      else
      {
        BitConverter.GetBytes((short)(0)).CopyTo(buff, 0);
      }
      int offset = 1;     // TraceDetails / HttpTraceDetails flag

      BitConverter.GetBytes(details.ProcessId).CopyTo(buff, offset);                            offset += 4;               // ProcessId
      BitConverter.GetBytes(details.ThreadId).CopyTo(buff, offset);                             offset += 4;               // ThreadId
      BitConverter.GetBytes(details.SequenceNo).CopyTo(buff, offset);                           offset += 4;               // SequenceNo
      BitConverter.GetBytes(details.Timestamp.Ticks).CopyTo(buff, offset);                      offset += 8;               // Timestamp.Ticks
      BitConverter.GetBytes(details.Frequency).CopyTo(buff, offset);                            offset += 8;               // Frequency
      BitConverter.GetBytes(details.EntryPoint == null ? 0 : details.EntryPoint.Id).CopyTo(buff, offset);  offset += 4;           // EntryPoint call id
      // These enum values are stored as 4-byte ints.
      BitConverter.GetBytes((int)details.TerminationReason).CopyTo(buff, offset);               offset += 4;           // TerminationReason
      BitConverter.GetBytes((int)details.ThreadingStyle).CopyTo(buff, offset);                  offset += 4;           // ThreadingStyle
      BitConverter.GetBytes(details.OwnerThreadId).CopyTo(buff, offset);                        offset += 4;           // OwnerThreadId
      BitConverter.GetBytes(details.Duration).CopyTo(buff, offset);                             offset += 8;           // Duration

      if(string.IsNullOrEmpty(details.ApiKey))
      {
        // offset is not advanced here because the length prefix is the last field written. -1
        // means a null key and 0 an empty one.
        BitConverter.GetBytes((short)(details.ApiKey == null ? -1 : 0)).CopyTo(buff, offset);    // null or 0 length Api Key
      }
      else
      {
        BitConverter.GetBytes((short)details.ApiKey.Length).CopyTo(buff, offset);                offset += 2;               // ApiKey.Length
        System.Text.Encoding.ASCII.GetBytes(details.ApiKey).CopyTo(buff, offset);                // ApiKey
      }
      
      return buff;
    }
  }
}
