/*
 * Declares the write side of the same sectioned format. Each method turns one section of an
 * ITraceDetails into its own byte array. EmptyHeader supplies header bytes without needing any
 * details.
 */
namespace Mindscape.Elrolix.APM.Messages.Converters
{
    using Mindscape.Elrolix.APM.Messages.Binary;

    public interface IVersionedTraceDetailsWriter
    {
        byte[] EmptyHeader { get; }

        byte[] WriteHeader(ITraceDetails details);

        byte[] WriteMethods(ITraceDetails details);

        byte[] WriteQueries(ITraceDetails details);
        
        byte[] WriteExternals(ITraceDetails details);

        byte[] WriteExceptions(ITraceDetails details);

        byte[] WriteMethodCalls(ITraceDetails details);
        
        byte[] WriteExceptionCalls(ITraceDetails details);

        byte[] WriteQueryCalls(ITraceDetails details);

        byte[] WriteThreadCalls(ITraceDetails details);

        byte[] WriteExternalCalls(ITraceDetails details);

        byte[] WriteVariables(ITraceDetails details);
        
        /// <summary>
        /// The only writer that requires HttpTraceDetails; every other method accepts any
        /// ITraceDetails.
        /// </summary>
        byte[] WriteHttpDetails(HttpTraceDetails details);

        byte[] WriteBlob(ITraceDetails details);

        byte[] WriteTags(ITraceDetails details);
    }
}
