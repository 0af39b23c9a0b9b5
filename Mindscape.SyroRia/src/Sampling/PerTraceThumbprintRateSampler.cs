/*
 * Rate-limits traces separately for each thumbprint, which is taken from the primary trace's
 * wildcarded display name. Each distinct thumbprint gets its own TokenBucket, created the first
 * time it is seen and kept for the sampler's lifetime. A trace is kept when its bucket can give up
 * one token.
 */
using System;
using System.Collections.Concurrent;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.Elrolix.Common.Interfaces.Utilities;

namespace Mindscape.SyroRia.Sampling
{
  public class PerTraceThumbprintRateSampler : IDataSampler
  {
    private readonly ConcurrentDictionary<string, TokenBucket> _tokenBuckets;
    private readonly IDateProvider _dateProvider;
    private readonly int _maxPerInterval;
    private readonly TimeSpan _interval;

    public PerTraceThumbprintRateSampler(IDateProvider dateProvider, int maxPerInterval, TimeSpan interval)
    {
      _dateProvider = dateProvider;
      _maxPerInterval = maxPerInterval;
      _interval = interval;
      _tokenBuckets = new ConcurrentDictionary<string, TokenBucket>();
    }

    public TimeSpan Interval => _interval;

    public int MaxPerInterval => _maxPerInterval;

    public bool TakeSample(DetailsBundle detailsBundle)
    {
      var thumbprint = detailsBundle.PrimaryTrace.WildcardedDisplayName;

      if (string.IsNullOrEmpty(thumbprint))
      {
        // A trace without a thumbprint cannot be assigned a bucket, so it is always dropped.
        return false;
      }

      var tokenBucket = _tokenBuckets.GetOrAdd(thumbprint, CreateTokenBucket);
      return tokenBucket.Consume(1);
    }

    private TokenBucket CreateTokenBucket(string thumbprint)
    {
      // The thumbprint argument is not used, so every bucket gets the same amount and interval.
      return new TokenBucket(_dateProvider, _maxPerInterval, _maxPerInterval, _interval);
    }

    public static PerTraceThumbprintRateSampler Create(IDateProvider dateProvider, ISamplingSettingsProvider samplingSettingsProvider)
    {
      // The amount and interval come from the shared settings factory instance for the given
      // provider.
      var traceThumbprintSamplingSettings =
        SamplingSettingsFactory.GetInstance().CreateTraceThumbprintSamplingSettings(samplingSettingsProvider);

      return new PerTraceThumbprintRateSampler(
        dateProvider,
        traceThumbprintSamplingSettings.SampleAmount,
        traceThumbprintSamplingSettings.Interval);
    }
  }
}
