/*
 * Units for a sampling interval: a count of traces, or a unit of time.
 */
namespace Mindscape.SyroRia.Common.Model
{
    public enum SamplingOption
    {
        Traces,
        Seconds,
        Minutes,
        Hours
    }
}
