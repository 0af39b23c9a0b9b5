using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Fillers
{
	/// <summary>
	/// Fills gaps inside the ASP.NET request scope frame with synthetic calls so the request's time
	/// is fully covered by children.
	/// </summary>
	public class AddAspNetFillerFrames : ITraceTransformer
	{
		public bool Handles(MethodPair method)
		{
			return method.MethodInfo.ClassName == string.Empty && method.MethodInfo.MethodName == "ASP.NET Request Scope";
		}

		public void Transform(MethodPair method, TransformerContext context)
		{
			// Only add fillers to ASP.NET requests
			if (!ReferenceEquals(context.Trace.EntryPoint, method.Call))
			{
				return;
			}

			// Setup known method names to use for filler methods
			var aspNetMethodInfo = new ProfiledMethodInfo
			{
				ClassName = string.Empty,
				MethodName = "ASP.NET Runtime",
			};
			context.Trace.Add(aspNetMethodInfo);

			var viewMethodInfo = new ProfiledMethodInfo
			{
				ClassName = string.Empty,
				MethodName = "View Compilation"
			};
			context.Trace.Add(viewMethodInfo);

			// Only direct children of the request frame are considered; the fillers added here go
			// under the entry point.
			var allCalls = context.GetAllByParentId(method.Call.Id);

			// Enumerate all sub calls of the base ASP.NET frame.
			if (allCalls != null)
			{
				// Children must be in time order for the gap between neighbours to be measured.
				allCalls = allCalls.OrderBy(c => c.Timestamp).ToList();

				for (int i = 0; i < allCalls.Count; i++)
				{
					ProfiledMethodCall aspNetCall;

					var subCall = allCalls[i];

					// First child method call
					// Add filler at the beginning of the base frame if there is time before
					// the first subcall.
					if (i == 0)
					{
						// A gap before the first child becomes an "ASP.NET Runtime" filler, for
						// example a frame starting at 100 and a first child at 150 gives a filler
						// of 50.
						if (subCall.Timestamp > method.Call.Timestamp)
						{
							aspNetCall = new ProfiledMethodCall
							{
								Timestamp = method.Call.Timestamp,
								Duration = subCall.Timestamp - method.Call.Timestamp,
								FunctionId = aspNetMethodInfo.FunctionId,
								ParentId = context.Trace.EntryPoint.Id,
								Source = MethodCallSource.Interested
							};

							context.Trace.Add(aspNetCall);
						}
					}
					
					long nextCallSectionStart = subCall.Timestamp + subCall.Duration;
					long parentCallSectionEnd = method.Call.Timestamp + method.Call.Duration;

					// Last child method call
					// Add filler at the end of the base frame if child call ends
					// before its parent.
					if (i == allCalls.Count - 1)
					{
						// For example, a parent spanning 100 to 1100 and a last child ending at
						// 900 give a filler from 900 lasting 200.
						if (nextCallSectionStart < parentCallSectionEnd)
						{
							aspNetCall = new ProfiledMethodCall
							{
								Timestamp = nextCallSectionStart,
								Duration = parentCallSectionEnd - nextCallSectionStart,
								FunctionId = aspNetMethodInfo.FunctionId,
								ParentId = context.Trace.EntryPoint.Id,
								Source = MethodCallSource.Interested
							};

							context.Trace.Add(aspNetCall);
						}
					}
					// Sub call, add filler between this child and
					// the next one if there is any time between.
					else
					{
						var nextCall = allCalls[i + 1];
						// Children that overlap or touch produce no filler.
						if (nextCallSectionStart < nextCall.Timestamp)
						{
							long fillerDuration = nextCall.Timestamp - nextCallSectionStart;
							int functionId = aspNetMethodInfo.FunctionId;
							ProfiledMethodCall nextMethodCall = nextCall as ProfiledMethodCall;
							if (nextMethodCall != null)
							{
								// Callee of the call that is following this filler
								ProfiledMethodInfo calleeMethodInfo = context.Trace.FindMethodInfo(nextMethodCall.FunctionId);
								if (calleeMethodInfo != null)
								{
									// Ignore view compilation until it takes more then 1ms
									if (calleeMethodInfo.ClassName.StartsWith("ASP._Page_Views_") || calleeMethodInfo.ClassName.StartsWith("ASP.views_"))
									{
										// A gap before a view page call is labelled "View
										// Compilation" only when it exceeds 1000 time units;
										// shorter gaps stay "ASP.NET Runtime".
										if (fillerDuration > 1000)
											functionId = viewMethodInfo.FunctionId;
									}
								}
							}

							aspNetCall = new ProfiledMethodCall
							{
								Timestamp = nextCallSectionStart,
								Duration = fillerDuration,
								FunctionId = functionId,
								ParentId = context.Trace.EntryPoint.Id,
								Source = MethodCallSource.Interested
							};

							context.Trace.Add(aspNetCall);
						}
					}
				}
			}
		}
	}
}
