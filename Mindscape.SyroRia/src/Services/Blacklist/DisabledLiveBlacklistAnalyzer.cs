using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Services.Blacklist
{
    /// <summary>
    /// Used when live blacklisting is off: evaluators are ignored and every trace yields nothing.
    /// </summary>
    public class DisabledLiveBlacklistAnalyzer : ILiveBlacklistTraceAnalyzer
    {
        public void AddEvaluator(ILiveBlacklistEvaluator evaluator)
        {
            // No-op
        }

        public IEnumerable<string> Evaluate(ITraceDetails trace)
        {
            return new string[0];
        }
    }
}
