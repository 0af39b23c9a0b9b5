using System;
using Mindscape.Elrolix.Common.Interfaces.Utilities;

namespace Mindscape.SyroRia.Sampling
{
  /// <summary>
  /// Holds up to capacity tokens, starts full and gets refillAmount tokens back for every whole
  /// interval that passes. Consume takes tokens only when enough are left.
  /// </summary>
  public class TokenBucket
  {
    private readonly IDateProvider _dateProvider;
    private readonly int _capacity;
    private readonly int _refillAmount;
    private readonly TimeSpan _interval;
    private readonly object _lock = new object();
    private long _tokens;
    private DateTime _lastRefill;

    public TokenBucket(IDateProvider dateProvider, int capacity, int refillAmount, TimeSpan interval)
    {
      _dateProvider = dateProvider;
      _capacity = capacity;
      _refillAmount = refillAmount;
      _interval = interval;
      _tokens = capacity;
      _lastRefill = dateProvider.UtcNow;
    }

    public bool Consume(int tokens)
    {
      lock (_lock)
      {
        var now = _dateProvider.UtcNow;
        var intervals = (now - _lastRefill).Ticks / _interval.Ticks;
        if (intervals > 0)
        {
          _tokens = Math.Min(_capacity, _tokens + intervals * _refillAmount);
          _lastRefill += TimeSpan.FromTicks(intervals * _interval.Ticks);
        }

        if (_tokens < tokens)
        {
          return false;
        }

        _tokens -= tokens;
        return true;
      }
    }
  }
}
