using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.APM.Utilities;

namespace Mindscape.SyroRia.Transformers.Fillers
{
	/// <summary>
	/// A Thread.Sleep call lasts at least the milliseconds it was given; a shorter recorded duration
	/// (its end was reported out of order) is raised to that.
	/// </summary>
	public class ThreadSleepDurationFiller : ITraceTransformer
	{
		public bool Handles(MethodPair method)
		{
			return method.MethodInfo.ClassName == "System.Threading.Thread" && method.MethodInfo.MethodName == "Sleep"
				&& method.Call.Arguments?.Count == 1 && method.Call.Arguments[0].Values.Count == 1;
		}

		public void Transform(MethodPair method, TransformerContext context)
		{
			if (!(method.Call.Arguments[0].Values[0] is int milliseconds))
			{
				return;
			}

			var sleepTicks = TimeUtils.ConvertToTicks(milliseconds * 1000L, context.Trace.Frequency);
			if (method.Call.Duration < sleepTicks)
			{
				method.Call.Duration = sleepTicks;
			}
		}
	}
}
