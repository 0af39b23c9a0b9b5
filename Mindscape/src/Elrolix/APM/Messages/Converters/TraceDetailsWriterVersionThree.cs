/*
 * Builds a trace header of 39 bytes plus the ApiKey text, adding a 4-byte TerminationReason after
 * the entry point id and leaving the other sections to the inherited writers.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using System;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
  public class TraceDetailsWriterVersionThree : TraceDetailsWriterVersionTwo
  {
    /// <summary>
    /// Writes the header.
    /// </summary>
    /// <param name="details"></param>
    /// <returns></returns>
    public override byte[] WriteHeader(ITraceDetails details)
    {
      // The fixed offsets are the flag at 0, ProcessId at 1, ThreadId at 5, SequenceNo at 9, ticks
      // at 13, Frequency at 21, the entry point at 29, TerminationReason at 33, the key length at
      // 37 and the key text from 39. For example, the key "abcd" gives 43 bytes.
      var buff = new byte[1 + 4 + 4 + 4 + 8 + 8 + 4 + 4 + 2 + (string.IsNullOrEmpty(details.ApiKey) ? 0 : details.ApiKey.Length)];
      if(details is HttpTraceDetails)
      {
        BitConverter.GetBytes((short)(1)).CopyTo(buff, 0);
      }
      else
      {
        BitConverter.GetBytes((short)(0)).CopyTo(buff, 0);
      }

      BitConverter.GetBytes(details.ProcessId).CopyTo(buff, 1);
      BitConverter.GetBytes(details.ThreadId).CopyTo(buff, 5);
      BitConverter.GetBytes(details.SequenceNo).CopyTo(buff, 9);
      BitConverter.GetBytes(details.Timestamp.Ticks).CopyTo(buff, 13);
      BitConverter.GetBytes(details.Frequency).CopyTo(buff, 21);
      BitConverter.GetBytes(details.EntryPoint == null ? 0 : details.EntryPoint.Id).CopyTo(buff, 29);
      BitConverter.GetBytes((int)details.TerminationReason).CopyTo(buff, 33);

      if(string.IsNullOrEmpty(details.ApiKey))
      {
        // -1 marks a null key and 0 an empty one, with no text after either.
        BitConverter.GetBytes((short)(details.ApiKey == null ? -1 : 0)).CopyTo(buff, 37);
      }
      else
      {
        BitConverter.GetBytes((short)details.ApiKey.Length).CopyTo(buff, 37);
        System.Text.Encoding.ASCII.GetBytes(details.ApiKey).CopyTo(buff, 39);
      }

      return buff;

    }
  }
}
