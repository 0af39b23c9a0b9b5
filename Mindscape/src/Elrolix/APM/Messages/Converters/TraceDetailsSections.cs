namespace Mindscape.Elrolix.APM.Messages.Converters
{
    /// <summary>
    /// Specified the different sections inside the blob that is forwarded to the server
    /// </summary>
    public enum TraceDetailsSections
    {
        /// <summary>
        /// Header information, combined in TraceDetailsCapnProto.Header
        /// </summary>
        Header, 

        /// <summary>
        /// A section containing information about methods traveresed in the tree
        /// </summary>
        MethodInfo, 

        /// <summary>
        /// A section containing information about queries
        /// </summary>
        QueryInfo, 

        /// <summary>
        /// A section containing information about external calls
        /// </summary>
        ExternalInfo,
        
        /// <summary>
        /// A section containing information about exceptions
        /// </summary>
        ExceptionsInfo, 

        /// <summary>
        /// A section containing method calls
        /// </summary>
        MethodCalls, 

        /// <summary>
        /// A section containing calls to databases
        /// </summary>
        QueryCalls, 

        /// <summary>
        /// A section containing external calls
        /// </summary>
        ExternalCalls, 

        /// <summary>
        /// A section containing calls to exception pipeline
        /// </summary>
        ExceptionCalls, 

        /// <summary>
        /// A section containing calls to threads
        /// </summary>
        ThreadCalls, 

        /// <summary>
        /// A seciton containing variables passed into method calls
        /// </summary>
        Variables,
        
        /// <summary>
        /// Incoming http details
        /// </summary>
        HttpDetails,
        
        /// <summary>
        /// The section containg the blobs after compression
        /// </summary>
        Blob,

        /// <summary>
        /// Custom tags
        /// </summary>
        Tags
    }
}
