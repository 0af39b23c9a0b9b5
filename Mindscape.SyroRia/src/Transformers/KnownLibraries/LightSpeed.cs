using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.KnownLibraries
{
    public class LightSpeed : ITraceTransformer
    {
        internal const string LightSpeedUnitOfWorkClassName = "Mindscape.LightSpeed.UnitOfWork";
        internal const string LightSpeedLinqProviderClassName = "Mindscape.LightSpeed.Linq.LinqQueryProvider";

        public bool Handles(MethodPair method)
        {
            // Only these two exact type names match; other LightSpeed types keep their existing
            // source.
            return method.MethodInfo.ClassName == LightSpeedUnitOfWorkClassName ||
                   method.MethodInfo.ClassName == LightSpeedLinqProviderClassName;
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            // Although this might look like a poor design (rely on the _Source_ of many calls), we
            // need to know if we actually came from the LightSpeed framework, because all under it 
            // should stay the same, even if from Elrolix's POW.
            method.Call.Source = MethodCallSource.System;
        }
    }
}
