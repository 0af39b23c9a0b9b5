/*
 * Serializes a trace's details into separate byte sections: a header, an optional blob, method
 * definitions, method calls, queries and query calls, externals and external calls, exceptions and
 * exception calls, thread calls and HTTP details, with tags and variables carrying no data. Each
 * populated section is built the same way: its exact byte size is summed first, one array of that
 * size is allocated, and fields are copied in at an offset using BitConverter's machine byte
 * order. Collection sections start with a 2-byte count, and absent or empty input yields the base
 * class's EmptyHeader instead. Strings are written as a 2-byte length followed by ASCII bytes, and
 * ASCII's one byte per character keeps each precomputed size exact.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix4Net.Attributes;
using System.Linq;
using System;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
  [DoNotProfile]
  public class TraceDetailsWriterVersionOne : VersionedTraceDetailsWriterBase
  {
    /// <summary>
    /// Writes the header.
    /// </summary>
    /// <param name="details"></param>
    /// <returns></returns>
    public override byte[] WriteHeader(ITraceDetails details)
    {
      // The fixed part is 35 bytes: a 1-byte flag, ProcessId, ThreadId, SequenceNo, 8-byte ticks,
      // 8-byte Frequency, the EntryPoint id and a 2-byte ApiKey length, followed by the key text.
      // For example, the key "abc" gives 38 bytes. The offsets below are hard-coded to this
      // layout, so adding a field means shifting every later offset.
      var buff = new byte[1 + 4 + 4 + 4 + 8 + 8 + 4 + 2 + (string.IsNullOrEmpty(details.ApiKey) ? 0 : details.ApiKey.Length)];
      if(details is HttpTraceDetails)
      {
        // This writes a 2-byte short into a 1-byte slot. On a little-endian machine the value
        // lands at index 0, and the zero high byte at index 1 is then overwritten by ProcessId.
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
      // A missing entry point is written as call id 0.
      BitConverter.GetBytes(details.EntryPoint == null ? 0 : details.EntryPoint.Id).CopyTo(buff, 29);

      if(string.IsNullOrEmpty(details.ApiKey))
      {
        // -1 marks a null key and 0 an empty one, so a reader can tell them apart. No text bytes
        // follow either marker.
        BitConverter.GetBytes((short)(details.ApiKey == null ? -1 : 0)).CopyTo(buff, 33);
      }
      else
      {
        BitConverter.GetBytes((short)details.ApiKey.Length).CopyTo(buff, 33);
        // ASCII yields one byte per character, which matches the Length counted in the allocation.
        System.Text.Encoding.ASCII.GetBytes(details.ApiKey).CopyTo(buff, 35);
      }

      return buff;
    }

    /// <summary>
    /// The blob section is a 2-byte marker of 1, a 4-byte blob length, then the raw bytes starting
    /// at offset 6.
    /// </summary>
    public override byte[] WriteBlob(ITraceDetails details)
    {
      if(details.Blob == null || details.Blob.Length == 0)
        return EmptyHeader;

      byte[] buff = new byte[2 + 4 + details.Blob.Length];
      BitConverter.GetBytes((short)(1)).CopyTo(buff, 0);
      BitConverter.GetBytes(details.Blob.Length).CopyTo(buff, 2);
      Array.Copy(details.Blob, 0, buff, 6, details.Blob.Length);
      return buff;
    }

    /// <summary>
    /// Tags produce a zero-length section, not EmptyHeader.
    /// </summary>
    public override byte[] WriteTags(ITraceDetails details)
    {
      return new byte[] { };
    }

    /// <summary>
    /// Each method is written as a 4-byte FunctionId followed by length-prefixed ClassName and
    /// MethodName, with no null or empty markers. For example, class "A" with method "Run" adds 4 +
    /// 2 + 1 + 2 + 3 = 12 bytes after the 2-byte count.
    /// </summary>
    public override byte[] WriteMethods(ITraceDetails details)
    {
      if(details.Methods == null || details.Methods.Count == 0)
        return EmptyHeader;

      var length = 2 + details.Methods.Sum(m => 4 + 2 + m.ClassName.Length + 2 + m.MethodName.Length);

      byte[] buff = new byte[length];

      BitConverter.GetBytes((short) details.Methods.Count).CopyTo(buff, 0);

      int offset = 2;
      foreach(var method in details.Methods)
      {
        BitConverter.GetBytes(method.FunctionId).CopyTo(buff, offset);  offset += 4;
        BitConverter.GetBytes((short)method.ClassName.Length).CopyTo(buff, offset);                       offset += 2;
        System.Text.Encoding.ASCII.GetBytes(method.ClassName).CopyTo(buff, offset);                       offset += method.ClassName.Length;
        BitConverter.GetBytes((short)method.MethodName.Length).CopyTo(buff, offset);                      offset += 2;
        System.Text.Encoding.ASCII.GetBytes(method.MethodName).CopyTo(buff, offset);                      offset += method.MethodName.Length;
      }
      return buff;

    }

    /// <summary>
    /// Only ProfiledMethodCall entries not flagged Removed are written, so the count and size come
    /// from the filtered list rather than from details.Calls.
    /// </summary>
    public override byte[] WriteMethodCalls(ITraceDetails details)
    {
      if(details.Calls == null)
        return EmptyHeader;

      var calls =     details.Calls
                            .OfType<ProfiledMethodCall>()
                            .Where(c => c.Removed == false)
                            .ToList();

      if(calls.Count == 0)
        return EmptyHeader;
      
      // Each call record is 44 bytes: Id 4, ParentId 4, Timestamp 8, Duration 8, InstanceId 8,
      // FunctionId 4, Source 4 and ErrorCount 4.
      var length = 2 + (calls.Count * 44);
      var array = new byte[length];
      
      BitConverter.GetBytes((short)calls.Count).CopyTo(array, 0);
      int offset = 2;

      foreach (var call in calls)
      {
        BitConverter.GetBytes(call.Id).CopyTo(array, offset);               offset += 4;
        BitConverter.GetBytes(call.ParentId).CopyTo(array, offset);         offset += 4;
        BitConverter.GetBytes(call.Timestamp).CopyTo(array, offset);        offset += 8;
        BitConverter.GetBytes(call.Duration).CopyTo(array, offset);         offset += 8;
        BitConverter.GetBytes(call.InstanceId).CopyTo(array, offset);       offset += 8;
        BitConverter.GetBytes(call.FunctionId).CopyTo(array, offset);       offset += 4;
        // Source is stored as its int value.
        BitConverter.GetBytes((int)call.Source).CopyTo(array, offset);      offset += 4;
        BitConverter.GetBytes(call.ErrorCount).CopyTo(array, offset);       offset += 4;
      }
      return array;
    }

    /// <summary>
    /// Each query is written as a 4-byte QueryId plus five strings in a fixed order.
    /// </summary>
    public override byte[] WriteQueries(ITraceDetails details)
    {
      if(details.Queries == null || details.Queries.Count == 0)
        return EmptyHeader;

      // The exact-size allocation relies on each WriteString call advancing offset by 2 plus
      // WrittenLength of the same value. The field order here must match the write order below.
      var length = 2 + details.Queries.Sum(
                              q => 4 +
                              2 + WrittenLength(q.Provider) +
                              2 + WrittenLength(q.Host) +
                              2 + WrittenLength(q.Database) +
                              2 + WrittenLength(q.CommandText) +
                              2 + WrittenLength(q.WildcardedCommandText)
                              );
      
      var array = new byte[length];

      BitConverter.GetBytes((short)details.Queries.Count).CopyTo(array, 0);
      int offset = 2;

      foreach(var profiledQuery in details.Queries)
      {
        BitConverter.GetBytes(profiledQuery.QueryId).CopyTo(array, offset);   offset += 4;

        // Provider
        WriteString(profiledQuery.Provider, ref array, ref offset);

        // Host
        WriteString(profiledQuery.Host, ref array, ref offset);

        // Database
        WriteString(profiledQuery.Database, ref array, ref offset);

        // Command Text
        WriteString(profiledQuery.CommandText, ref array, ref offset);

        // Wildcarded Command Text
        WriteString(profiledQuery.WildcardedCommandText, ref array, ref offset);
      }
      return array;
    }

    public override byte[] WriteQueryCalls(ITraceDetails details)
    {
      if(details.Calls == null)
        return EmptyHeader;

      var calls = details.Calls.OfType<ProfiledQueryCall>().ToList();

      if(calls.Count == 0)
        return EmptyHeader;

      // Each record is 28 bytes: Id 4, ParentId 4, Timestamp 8, Duration 8 and QueryId 4. QueryId
      // ties each call to an entry written by WriteQueries.
      var length = 2 + (calls.Count * 28);
      var array = new byte[length];

      BitConverter.GetBytes((short)calls.Count).CopyTo(array, 0);
      int offset = 2;
      foreach (var call in calls)
      {
        BitConverter.GetBytes(call.Id).CopyTo(array, offset);           offset += 4;
        BitConverter.GetBytes(call.ParentId).CopyTo(array, offset);     offset += 4;
        BitConverter.GetBytes(call.Timestamp).CopyTo(array, offset);    offset += 8;
        BitConverter.GetBytes(call.Duration).CopyTo(array, offset);     offset += 8;
        BitConverter.GetBytes(call.QueryId).CopyTo(array, offset);      offset += 4;
      }
      return array;
    }

    /// <summary>
    /// Writes the external call definitions, each a CallId and a Url, that WriteExternalCalls
    /// records refer to by CallId.
    /// </summary>
    public override byte[] WriteExternals(ITraceDetails details)
    {
      if(details.ExternalCalls == null || details.ExternalCalls.Count == 0)
        return EmptyHeader;

      // 4 is the CallId, 2 the Url's length prefix. The Url text is added only
      // when it is non-empty.
      var length = 2 + details.ExternalCalls.Sum(c => 4 +
                                      2 + (string.IsNullOrEmpty(c.Url) ? 0 : c.Url.Length));

      var array = new byte[length];

      BitConverter.GetBytes((short)details.ExternalCalls.Count).CopyTo(array, 0);
      int offset = 2;

      foreach(var externalCallInfo in details.ExternalCalls)
      {
        BitConverter.GetBytes(externalCallInfo.CallId).CopyTo(array, offset);           offset += 4;

        if(string.IsNullOrEmpty(externalCallInfo.Url))
        {
          // -1 marks a null Url and 0 an empty one, with no text following.
          BitConverter.GetBytes((short)(externalCallInfo.Url == null ? -1 : 0)).CopyTo(array, offset); offset += 2;
        }
        else
        {
          BitConverter.GetBytes((short)externalCallInfo.Url.Length).CopyTo(array, offset);            offset += 2;
          System.Text.Encoding.ASCII.GetBytes(externalCallInfo.Url).CopyTo(array, offset);            offset += externalCallInfo.Url.Length;
        }
      }
      return array;
    }

    public override byte[] WriteExternalCalls(ITraceDetails details)
    {
      if(details.Calls == null)
        return EmptyHeader;

      var calls = details.Calls.OfType<ProfiledExternalCall>().ToList();

      if(calls.Count == 0)
        return EmptyHeader;

      // Each record is 28 bytes: Id 4, ParentId 4, Timestamp 8, Duration 8 and CallId 4.
      var length = 2 + (calls.Count * 28);
      var array = new byte[length];

      BitConverter.GetBytes((short)calls.Count).CopyTo(array, 0);
      int offset = 2;

      foreach (var call in calls)
      {
        BitConverter.GetBytes(call.Id).CopyTo(array, offset);                 offset += 4;
        BitConverter.GetBytes(call.ParentId).CopyTo(array, offset);           offset += 4;
        BitConverter.GetBytes(call.Timestamp).CopyTo(array, offset);          offset += 8;
        BitConverter.GetBytes(call.Duration).CopyTo(array, offset);           offset += 8;
        BitConverter.GetBytes(call.CallId).CopyTo(array, offset);             offset += 4;
      }

      return array;
    }

    /// <summary>
    /// Writes exception definitions, whose ExceptionId links them to the records from
    /// WriteExceptionCalls.
    /// </summary>
    public override byte[] WriteExceptions(ITraceDetails details)
    {
      if(details.Exceptions == null || details.Exceptions.Count == 0)
        return EmptyHeader;

      // 4 is the ExceptionId, 2 the ClassName prefix. An exception with no class
      // name adds nothing more.
      var length = 2 + details.Exceptions.Sum(c => 4 +
                                                   2 + (string.IsNullOrEmpty(c.ClassName) ? 0 : c.ClassName.Length));

      var array = new byte[length];

      BitConverter.GetBytes((short)details.Exceptions.Count).CopyTo(array, 0);
      int offset = 2;

      foreach(var exc in details.Exceptions)
      {
        BitConverter.GetBytes(exc.ExceptionId).CopyTo(array, offset);          offset += 4;

        if(string.IsNullOrEmpty(exc.ClassName))
        {
          BitConverter.GetBytes((short)(exc.ClassName == null ? -1 : 0)).CopyTo(array, offset); offset += 2;
        }
        else
        {
          BitConverter.GetBytes((short)exc.ClassName.Length).CopyTo(array, offset);   offset += 2;
          System.Text.Encoding.ASCII.GetBytes(exc.ClassName).CopyTo(array, offset);   offset += exc.ClassName.Length;
        }
      }
      return array;
    }

    public override byte[] WriteExceptionCalls(ITraceDetails details)
    {
      if(details.Calls == null)
        return EmptyHeader;

      var calls = details.Calls.OfType<ProfiledExceptionCall>().ToList();

      if(calls.Count == 0)
        return EmptyHeader;

      // Each call has 30 fixed bytes (Id 4, ParentId 4, Timestamp 8, Duration 8, ExceptionId 4 and
      // a 2-byte CorrelationId length) plus the correlation text. For example, two calls, one with
      // "ab" and one with a null id, take 2 + 60 + 2 = 64 bytes.
      var length = 2 + (calls.Count * 30) + calls.Sum(c => string.IsNullOrEmpty(c.CorrelationId) ? 0 : c.CorrelationId.Length);
      var array = new byte[length];

      BitConverter.GetBytes((short)calls.Count).CopyTo(array, 0);
      int offset = 2;

      foreach (var call in calls)
      {
        BitConverter.GetBytes(call.Id).CopyTo(array, offset);            offset += 4;
        BitConverter.GetBytes(call.ParentId).CopyTo(array, offset);      offset += 4;
        BitConverter.GetBytes(call.Timestamp).CopyTo(array, offset);     offset += 8;
        BitConverter.GetBytes(call.Duration).CopyTo(array, offset);      offset += 8;
        BitConverter.GetBytes(call.ExceptionId).CopyTo(array, offset);   offset += 4;

        if(string.IsNullOrEmpty(call.CorrelationId))
        {
          // A null id is marked -1 and an empty one 0, and each takes only the 2 prefix bytes.
          BitConverter.GetBytes((short)(call.CorrelationId == null ? -1 : 0)).CopyTo(array, offset); offset += 2;
        }
        else
        {
          BitConverter.GetBytes((short)call.CorrelationId.Length).CopyTo(array, offset);      offset += 2;
          System.Text.Encoding.ASCII.GetBytes(call.CorrelationId).CopyTo(array, offset);      offset += call.CorrelationId.Length;

        }
      }
      return array;
    }

    public override byte[] WriteVariables(ITraceDetails details)
    {
      // Variables are never written; the section is just the base's EmptyHeader.
      return EmptyHeader;
    }

    public override byte[] WriteThreadCalls(ITraceDetails details)
    {
      if(details.Calls == null)
        return EmptyHeader;

      var calls = details.Calls.OfType<ProfiledThreadCall>().ToList();

      if(calls.Count == 0)
        return EmptyHeader;

      // Each record is 32 bytes: Id 4, ParentId 4, Timestamp 8, Duration 8, ThreadId 4 and
      // SequenceNo 4.
      var length = 2 + (calls.Count * 32);
      var array = new byte[length];

      BitConverter.GetBytes((short)calls.Count).CopyTo(array, 0);
      int offset = 2;

      foreach (var call in calls)
      {
        BitConverter.GetBytes(call.Id).CopyTo(array, offset);            offset += 4;
        BitConverter.GetBytes(call.ParentId).CopyTo(array, offset);      offset += 4;
        BitConverter.GetBytes(call.Timestamp).CopyTo(array, offset);     offset += 8;
        BitConverter.GetBytes(call.Duration).CopyTo(array, offset);      offset += 8;
        BitConverter.GetBytes(call.ThreadId).CopyTo(array, offset);      offset += 4;
        BitConverter.GetBytes(call.SequenceNo).CopyTo(array, offset);    offset += 4;
      }
      return array;
    }

    /// <summary>
    /// The HTTP section is a 2-byte marker of 1, a 4-byte StatusCode, then Url, Verb and
    /// WildcardedUrl. Each string is a 2-byte length (-1 for null, 0 for empty) followed by ASCII
    /// text. For example, Url "/a", Verb "GET" and a null WildcardedUrl give 2 + 4 + 4 + 5 + 2 = 17
    /// bytes.
    /// </summary>
    public override byte[] WriteHttpDetails(HttpTraceDetails details)
    {
      var length = 2 + 4 + 
                                  2 + (string.IsNullOrEmpty(details.Url) ? 0 : details.Url.Length) +
                                  2 + (string.IsNullOrEmpty(details.Verb) ? 0 : details.Verb.Length) +
                                  2 + (string.IsNullOrEmpty(details.WildcardedUrl) ? 0 : details.WildcardedUrl.Length);

      var buff = new byte[length];

      BitConverter.GetBytes((short)1).CopyTo(buff, 0);
      BitConverter.GetBytes(details.StatusCode).CopyTo(buff, 2);

      // The strings start after the 2-byte marker and the 4-byte status code.
      int offset = 6;

      if(string.IsNullOrEmpty(details.Url))
      {
        BitConverter.GetBytes((short)(details.Url == null ? -1 : 0)).CopyTo(buff, offset); offset += 2;
      }
      else
      {
        BitConverter.GetBytes((short)details.Url.Length).CopyTo(buff, offset);            offset += 2;
        System.Text.Encoding.ASCII.GetBytes(details.Url).CopyTo(buff, offset);            offset += details.Url.Length;
      }

      if(string.IsNullOrEmpty(details.Verb))
      {
        BitConverter.GetBytes((short)(details.Verb == null ? -1 : 0)).CopyTo(buff, offset); offset += 2;
      }
      else
      {
        BitConverter.GetBytes((short)details.Verb.Length).CopyTo(buff, offset);           offset += 2;
        System.Text.Encoding.ASCII.GetBytes(details.Verb).CopyTo(buff, offset);           offset += details.Verb.Length;
      }

      if(string.IsNullOrEmpty(details.WildcardedUrl))
      {
        BitConverter.GetBytes((short)(details.WildcardedUrl == null ? -1 : 0)).CopyTo(buff, offset); offset += 2;
      }
      else
      {
        BitConverter.GetBytes((short)details.WildcardedUrl.Length).CopyTo(buff, offset);      offset += 2;
        System.Text.Encoding.ASCII.GetBytes(details.WildcardedUrl).CopyTo(buff, offset);      offset += details.WildcardedUrl.Length;
      }

      return buff;
    }
  }
}
