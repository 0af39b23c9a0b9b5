using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.KnownLibraries
{
    public class AwsSdk : ITraceTransformer
    {
        internal const string ClientClassName = "Amazon.Runtime.AmazonWebServiceClient";

        public bool Handles(MethodPair method)
        {
            // Only the client base class matches; derived service clients are not matched by this
            // exact name comparison.
            return method.MethodInfo.ClassName == ClientClassName;
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            // Although this might look like a poor design (rely on the _Source_ of many calls), we
            // need to know if we actually came from the AWS SDK, because all under it 
            // should stay the same, even if from Elrolix's POW.
            method.Call.Source = MethodCallSource.System;
        }
    }
}
