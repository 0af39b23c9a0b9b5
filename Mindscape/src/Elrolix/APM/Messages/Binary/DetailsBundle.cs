/*
 * Packs one root trace, a list of child thread traces and an API key into a single binary message,
 * and unpacks it again. The constructors mark the primary as Root and the threads as Child.
 * ToBytes writes a five-byte header (two-byte schema, primary flag, thread count, key length),
 * then the ASCII key, then each trace as a four-byte length followed by TraceDetailsWriter's bytes
 * for the bundle's schema. Parse walks the same layout with a running offset and hands each block
 * to TraceDetailsReader with the schema it read.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Converters;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
    public class DetailsBundle
    {
        /// <summary>
        /// Only Parse uses this, and it overwrites Schema from the payload; the public constructors
        /// keep the default so ToBytes writes with it.
        /// </summary>
        private DetailsBundle()
        {
            // Set the default schema here
            Schema = TraceDetailsSchemaManager.DefaultVersion;
        }

        /// <summary>
        /// Forces the primary to Root and copies Key, ProcessId and ApiKey from it once, so later
        /// edits to the trace do not change these bundle values. Throws on null.
        /// </summary>
        public DetailsBundle(ITraceDetails primary)
            : this()
        {
            if (primary == null)
                throw new ArgumentNullException(nameof(primary));

            primary.ThreadType = TraceThreadType.Root;

            // A zero duration is taken from the entry point, e.g. 0 with an entry point lasting
            // 1500 becomes 1500; with no entry point it stays 0.
            if (primary.Duration == 0)
                primary.Duration = primary.EntryPoint?.Duration ?? 0;

            PrimaryTrace = primary;
            Key = primary.Key;
            ProcessId = primary.ProcessId;
            ApiKey = primary.ApiKey;
            ThreadTraces = new List<ITraceDetails>();
        }

        /// <summary>
        /// Each thread trace is appended after the primary and marked Child; a null list leaves
        /// ThreadTraces empty.
        /// </summary>
        public DetailsBundle(ITraceDetails primary, List<ITraceDetails> threads)
            : this(primary)
        {
            if (threads != null)
            {
                ThreadTraces.AddRange(threads);
                threads.ForEach(t => t.ThreadType = TraceThreadType.Child);
            }
        }

        public string ApiKey { get; private set; }

        public string Key { get; private set; }

        public int ProcessId { get; private set; }

        public ITraceDetails PrimaryTrace { get; private set; }

        public List<ITraceDetails> ThreadTraces { get; set; }

        public short Schema { get; internal set; }

        public ProcessType ProcessType { get; set; }

        /// <summary>
        /// Yields the primary first, then the threads in list order; with no primary it yields
        /// nothing, even if threads are present.
        /// </summary>
        public IEnumerable<ITraceDetails> Traces
        {
            get
            { 
                if (PrimaryTrace == null)
                    yield break;

                yield return PrimaryTrace;
                if (ThreadTraces != null)
                {
                    foreach (var t in ThreadTraces)
                        yield return t;
                }
            }
        }

        /// <summary>
        /// Example: key "abc", a 10-byte primary and no threads give 5 header bytes, 3 key bytes, a
        /// 4-byte length and 10 data bytes, 22 in all. The order of writes must match the Ordinal
        /// constants and Parse's offset steps.
        /// </summary>
        public byte[] ToBytes()
        {
            var stream = new MemoryStream();
            stream.Write(BitConverter.GetBytes(Schema), 0, 2);
            stream.WriteByte(PrimaryTrace == null ? (byte)0 : (byte)1);
            stream.WriteByte(ThreadTraces == null ? (byte)0 : (byte)ThreadTraces.Count);
            stream.WriteByte(ApiKey == null ? (byte)0 : (byte)ApiKey.Length);
            if (ApiKey != null)
                stream.Write(Encoding.ASCII.GetBytes(ApiKey), 0, ApiKey.Length);

            if (PrimaryTrace != null)
            {
                var primaryData = TraceDetailsWriter.Write(PrimaryTrace, Schema);
                stream.Write(BitConverter.GetBytes(primaryData.Length), 0, 4);
                stream.Write(primaryData, 0, primaryData.Length);
            }

            if (ThreadTraces != null)
            {
                foreach (var t in ThreadTraces)
                {
                    var threadData = TraceDetailsWriter.Write(t, Schema);
                    stream.Write(BitConverter.GetBytes(threadData.Length), 0, 4);
                    stream.Write(threadData, 0, threadData.Length);
                }
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Returns null rather than throwing when the payload is null, shorter than the header, or
        /// when the key or any length-prefixed block would run past its end or has a negative
        /// length. Threads read here are not re-marked as Child.
        /// </summary>
        public static DetailsBundle Parse(byte[] payload)
        {
            if (payload == null)
                return null;

            if (payload.Length < MinimumLength)
                return null;

            var hasPrimarydata = payload[Ordinal_IsPrimary] == 1;
            var result = new DetailsBundle()
            {
                Schema = BitConverter.ToInt16(payload, Ordinal_Schema),
                ThreadTraces = new List<ITraceDetails>()
            };

            // The key follows the fixed header, so e.g. a key length of 3 needs at least 8 bytes.
            if (payload.Length < (MinimumLength + payload[Ordinal_ApiKeyLength]))
                return null;

            if (payload[Ordinal_ApiKeyLength] != 0)
                result.ApiKey = Encoding.ASCII.GetString(payload, MinimumLength, payload[Ordinal_ApiKeyLength]);

            var offset = MinimumLength + payload[Ordinal_ApiKeyLength];

            if (hasPrimarydata)
            {
                if (payload.Length - offset < 4)
                    return null;

                var primaryLength = BitConverter.ToInt32(payload, offset);
                offset += 4;
                if (primaryLength < 0 || primaryLength > payload.Length - offset)
                    return null;

                var primaryBytes = new byte[primaryLength];
                Array.Copy(payload, offset, primaryBytes, 0, primaryLength);
                // SetPrimaryTrace marks the trace Root but leaves Key and ProcessId alone, so the
                // next two lines copy them.
                result.SetPrimaryTrace(TraceDetailsReader.Read(primaryBytes, result.Schema));
                result.ProcessId = result.PrimaryTrace.ProcessId;
                result.Key = result.PrimaryTrace.Key;

                offset += primaryLength;
            }

            // The one-byte count, 0 to 255, drives the loop; a single missing or truncated block
            // makes the whole parse return null, dropping threads already read.
            if (payload[Ordinal_ThreadCount] > 0)
            {
                for (var i = 0; i < payload[Ordinal_ThreadCount]; i++)
                {
                    if (payload.Length - offset < 4)
                        return null;

                    var threadLength = BitConverter.ToInt32(payload, offset);
                    offset += 4;
                    if (threadLength < 0 || threadLength > payload.Length - offset)
                        return null;

                    var threadBytes = new byte[threadLength];

                    Array.Copy(payload, offset, threadBytes, 0, threadLength);
                    result.ThreadTraces.Add(TraceDetailsReader.Read(threadBytes, result.Schema));
                    offset += threadLength;
                }
            }

            return result;
        }

        /// <summary>
        /// Throws ArgumentException on null; Key and ProcessId are left unchanged.
        /// </summary>
        public void SetPrimaryTrace(ITraceDetails trace)
        {
            if (trace == null)
                throw new ArgumentException(nameof(trace));

            PrimaryTrace = trace;
            PrimaryTrace.ThreadType = TraceThreadType.Root;
        }

        /// <summary>
        /// Replaces only the stored key; the next ToBytes writes the new value.
        /// </summary>
        public void ResetApiKey(string apiKey)
        {
            ApiKey = apiKey;
        }

        internal const int Ordinal_Schema = 0;

        internal const int Ordinal_IsPrimary = 2;

        internal const int Ordinal_ThreadCount = 3;

        internal const int Ordinal_ApiKeyLength = 4;

        /// <summary>
        /// Size of the fixed header; the ASCII key, if any, starts at this offset.
        /// </summary>
        public const int MinimumLength = 5;
    }
}
