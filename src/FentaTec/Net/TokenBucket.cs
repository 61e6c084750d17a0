namespace FentaTec.Net;

/// <summary>A rate limit on costly work.
///
/// It is time-driven by whoever supplies the clock, which is what keeps it deterministic against
/// the simulated link.</summary>
public sealed class TokenBucket
{
    public TokenBucket(double perSecond, double burst)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(perSecond);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(burst);
        PerSecond = perSecond;
        Burst = burst;
        // The bucket starts full, so up to Burst tokens may be spent at once.
        _tokens = burst;
    }

    public double PerSecond { get; }
    public double Burst { get; }

    /// <summary>How many have been refused, for telemetry.</summary>
    public long Refused { get; private set; }

    double _tokens;
    /// <summary>
    /// NaN marks no spend yet, so the first call does not refill from time zero.
    /// </summary>
    double _at = double.NaN;

    /// <summary>Spends <paramref name="cost"/> tokens if there are that many, after refilling for
    /// the time since the last spend.</summary>
    public bool TrySpend(double now, double cost = 1)
    {
        if (!double.IsNaN(_at))
            _tokens = Math.Min(Burst, _tokens + Math.Max(0, now - _at) * PerSecond);
        _at = now;
        // A refused spend still advances the refill time and takes nothing.
        if (_tokens < cost) { Refused++; return false; }
        _tokens -= cost;
        return true;
    }
}
