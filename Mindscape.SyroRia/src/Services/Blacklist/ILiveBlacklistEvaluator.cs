/*
 * Inspects one trace and returns a sequence of matching strings through CollectMatches.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Services.Blacklist
{
    public interface ILiveBlacklistEvaluator
    {
        IEnumerable<string> CollectMatches(ITraceDetails trace);
    }
}
