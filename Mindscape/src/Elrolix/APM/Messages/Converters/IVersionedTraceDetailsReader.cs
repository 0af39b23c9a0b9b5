/*
 * Declares the read side of the sectioned trace details binary format, with one method per section
 * that fills a TraceDetails from a byte payload. The payload and offset are passed by reference,
 * so one pair can be threaded through successive section reads. CreateInstanceFromHeader produces
 * the TraceDetails that the other methods take, so it comes first.
 */
namespace Mindscape.Elrolix.APM.Messages.Converters
{
    using Mindscape.Elrolix.APM.Messages.Binary;

    public interface IVersionedTraceDetailsReader
    {
        /// <summary>
        /// Besides the new instance, hands back an entry point id through the out parameter.
        /// </summary>
        TraceDetails CreateInstanceFromHeader(ref byte[] payload, ref int offset, out int entryPointId);

        void ReadMethods(TraceDetails result, ref byte[] payload, ref int offset);

        void ReadQueries(TraceDetails result, ref byte[] payload, ref int offset);
        
        void ReadExternals(TraceDetails result, ref byte[] payload, ref int offset);

        void ReadExceptions(TraceDetails result, ref byte[] payload, ref int offset);

        void ReadMethodCalls(TraceDetails result, ref byte[] payload, ref int offset);
        
        void ReadQueryCalls(TraceDetails result, ref byte[] payload, ref int offset);
        
        void ReadExternalCalls(TraceDetails result, ref byte[] payload, ref int offset);

        void ReadExceptionCalls(TraceDetails result, ref byte[] payload, ref int offset);

        void ReadThreadCalls(TraceDetails result, ref byte[] payload, ref int offset);

        void ReadVariables(TraceDetails result, ref byte[] payload, ref int offset);

        void ReadBlob(TraceDetails result, ref byte[] payload, ref int offset);

        /// <summary>
        /// Unlike the other section readers, this one needs an HttpTraceDetails rather than a plain
        /// TraceDetails.
        /// </summary>
        void ReadHttpDetails(HttpTraceDetails result, ref byte[] payload, ref int offset);

        void ReadTags(TraceDetails trace, ref byte[] payload, ref int offset);
    }
}
