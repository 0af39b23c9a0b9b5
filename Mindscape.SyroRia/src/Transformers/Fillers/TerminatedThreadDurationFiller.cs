/*
 * Extends each zero-duration call so that it ends where the bundle's primary trace entry point
 * ends.
 */
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Fillers
{
	public class TerminatedThreadDurationFiller: ITraceTransformer
	{
		public bool Handles(MethodPair method)
		{
			return method.Call.Duration == 0;
		}

		public void Transform(MethodPair method, TransformerContext context)
		{
			if (context.ProcessingContext.Bundle.PrimaryTrace.EntryPoint.Duration == 0)
			{
				return;
			}
			// For example, an entry point at 100 lasting 500 ends at 600, so a call starting at
			// 250 gets a duration of 350.
			long terminationTimestamp = context.ProcessingContext.Bundle.PrimaryTrace.EntryPoint.Timestamp + context.ProcessingContext.Bundle.PrimaryTrace.EntryPoint.Duration;
			method.Call.Duration = terminationTimestamp - method.Call.Timestamp;
		}
	}
}
