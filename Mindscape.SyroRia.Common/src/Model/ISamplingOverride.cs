/*
 * Tests whether a trace's details bundle matches this sampling override.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Common.Model
{
    public interface ISamplingOverride
    {
        bool IsMatching(DetailsBundle trace);
    }
}
