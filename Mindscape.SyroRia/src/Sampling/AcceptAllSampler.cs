/*
 * Sampler that keeps every trace bundle, whatever it contains.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Sampling
{
  public class AcceptAllSampler : IDataSampler
  {
    public bool TakeSample(DetailsBundle detailsBundle)
    {
      return true;
    }
  }
}
