/*
 * Picks an IDataSampler for a given bundle. The derived factory also sets and queries a flag kept
 * for each integer process id.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Sampling
{

    public interface IDataSamplerFactory
    {
        IDataSampler GetDataSampler(DetailsBundle trace);
    }

    public interface IProfilerSampledDataSamplerFactory : IDataSamplerFactory
    {
        bool IsProfilerSampling(int processId);
        void SetProfilerSampling(int processId);
    }
}
