/*
 * Finds live blacklist candidates in a trace by running each registered evaluator in turn and
 * merging their matches into one set. A name matched by several evaluators, or more than once by
 * one evaluator, is returned only once.
 */
using System.Collections.Generic;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Services.Blacklist
{
    public class LiveBlacklistTraceAnalyzer : ILiveBlacklistTraceAnalyzer
    {
        private readonly List<ILiveBlacklistEvaluator> _evaluators = new List<ILiveBlacklistEvaluator>();

        public void AddEvaluator(ILiveBlacklistEvaluator evaluator)
        {
            // Contains uses the evaluator's equality, so adding the same instance twice leaves it
            // registered once and it is not run twice per trace.
            if (!_evaluators.Contains(evaluator))
            {
                _evaluators.Add(evaluator);
            }
        }

        public IEnumerable<string> Evaluate(ITraceDetails trace)
        {
            var newBlacklistItems = new HashSet<string>();

            foreach (var evaluator in _evaluators)
            {
                foreach (var match in evaluator.CollectMatches(trace))
                {
                    newBlacklistItems.Add(match);
                }
            }

            return newBlacklistItems;
        }
    }
}
