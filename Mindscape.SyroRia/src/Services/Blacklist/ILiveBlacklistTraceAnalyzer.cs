/*
 * Collects evaluators through AddEvaluator and produces a sequence of strings for a trace through
 * Evaluate.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Services.Blacklist
{
    public interface ILiveBlacklistTraceAnalyzer
    {
        void AddEvaluator(ILiveBlacklistEvaluator evaluator);
        IEnumerable<string> Evaluate(ITraceDetails trace);
    }
}
