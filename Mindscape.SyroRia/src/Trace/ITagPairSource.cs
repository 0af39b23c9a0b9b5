/*
 * Returns string key/value tag pairs for an integer process id.
 */
using System.Collections.Generic;

namespace Mindscape.SyroRia.Trace
{
    public interface ITagPairSource
    {
        IDictionary<string, string> GetTagPairs(int processId);
    }
}
