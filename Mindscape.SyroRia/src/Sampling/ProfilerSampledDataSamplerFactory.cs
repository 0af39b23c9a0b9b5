/*
 * Serves processes that the profiler already samples: it returns one shared accept-all sampler for
 * every trace, so no trace is dropped here.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Sampling
{
  public class ProfilerSampledDataSamplerFactory : IDataSamplerFactory
  {
    private readonly IDataSampler _acceptAllDataSampler;

    public ProfilerSampledDataSamplerFactory()
    {
      _acceptAllDataSampler = new AcceptAllSampler();
    }

    public IDataSampler GetDataSampler(DetailsBundle trace)
    {
      return _acceptAllDataSampler;
    }
  }
}
