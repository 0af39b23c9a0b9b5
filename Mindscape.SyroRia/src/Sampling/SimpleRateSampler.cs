/*
 * Keeps the first Take traces out of every run of Limit traces by counting calls.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Common.Providers;

namespace Mindscape.SyroRia.Sampling
{
  public class SimpleRateSampler : IDataSampler
  {
    private int _count;
    private readonly int _take;
    private readonly int _limit;

    public SimpleRateSampler(int take, int limit)
    {
      // Values are clamped so that 1 <= take <= limit; for example, take 0 with limit 3 becomes 1,
      // and take 7 with limit 3 becomes 3.
      if (take < 1)
      {
        take = 1;
      }

      if (limit < 1)
      {
        limit = 1;
      }

      if (take > limit)
      {
        take = limit;
      }

      _take = take;
      _limit = limit;
    }

    public int Take => _take;

    public int Limit => _limit;

    public bool TakeSample(DetailsBundle trace)
    {
      // Example with take 2 and limit 5: calls 1 and 2 return true and calls 3 to 5 return false.
      // Call 6 finds the count at 5, resets it to 0, and returns true again.
      Reset();

      _count++;

      return _count <= _take;
    }

    private void Reset()
    {
      if (_count >= _limit)
      {
        _count = 0;
      }
    }

    public static SimpleRateSampler Create(ISamplingSettingsProvider samplingSettingsProvider)
    {
      var simpleSamplingSettings =
        SamplingSettingsFactory.GetInstance().CreateSimpleSamplingSettings(samplingSettingsProvider);

      return new SimpleRateSampler(
        simpleSamplingSettings.SampleAmount, simpleSamplingSettings.SampleBucketSize);
    }
  }
}
