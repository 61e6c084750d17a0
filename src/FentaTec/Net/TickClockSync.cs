namespace FentaTec.Net;

/// <summary>Estimates, from round-trip samples, how to read a server clock that does not agree with
/// the local one and is not smooth.
///
/// An offset computed from each sample alone wanders with the round trip, so the samples are
/// smoothed instead, and a sample far from the estimate is read as a step in the clock rather than
/// as jitter: otherwise a pause of the run would leave the estimate pointing at a tick the server
/// stopped using long ago.
///
/// The view is held at least <see cref="InterpolationDelay"/> behind the server's tick. The spacing
/// between sampled ticks and how far samples stray from the estimate are smoothed as well, and the
/// delay is deepened for both; it grows quickly and shrinks slowly, so a burst is ridden out rather
/// than followed sample by sample.</summary>
public sealed class TickClockSync
{
    bool _hasSample;
    double _offsetTicks, _jitterTicks;
    long _lastSampleTick = long.MinValue;
    double _spacingTicks = 1;
    double _appliedDelay = -1;

    /// <summary>How strongly a sample alone moves the estimate, between 0 and 1.</summary>
    public double Smoothing { get; set; } = 0.05;

    /// <summary>How far a sample may be, in ticks, from the estimate before the clock is read again
    /// from that sample alone.</summary>
    public double SnapThreshold { get; set; } = 8;

    /// <summary>How far behind the server clock to read, in seconds. The delay is never below
    /// this.</summary>
    public double InterpolationDelay { get; set; } = 0.1;

    /// <summary>How many snapshot spacings the delay is made deep enough to ride out missing.</summary>
    public double InterpolationRatio { get; set; } = 2;

    /// <summary>The deepest the delay is allowed to grow, in seconds.</summary>
    public double MaxInterpolationDelay { get; set; } = 0.5;

    /// <summary>How many ticks ahead of the server's clock a command is sent.</summary>
    public double CommandBufferTicks { get; set; } = 2;

    /// <param name="tickRate">The server's tick rate, in ticks a second.</param>
    public TickClockSync(int tickRate)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(tickRate, 1, nameof(tickRate));
        TickRate = tickRate;
    }

    public int TickRate { get; }

    /// <summary>The smoothed gap between the server ticks of successive samples, capped at
    /// <see cref="SnapThreshold"/>; about one when every tick is heard.</summary>
    public double SnapshotSpacingTicks => _spacingTicks;

    /// <summary>How far samples stray from the estimate, smoothed, in ticks.</summary>
    public double ArrivalJitterTicks => _jitterTicks;

    /// <summary>How far behind the server clock the view is held, in seconds, after adapting to the
    /// jitter of the link; at least <see cref="InterpolationDelay"/>.</summary>
    public double AppliedInterpolationDelay =>
        _appliedDelay < 0
            ? InterpolationDelay
            : _appliedDelay;

    /// <summary>True once anything has been heard: before this the estimate is a guess.</summary>
    public bool HasSample => _hasSample;

    /// <summary>Takes a server tick heard at local time <paramref name="now"/>, given the current
    /// round trip.</summary>
    public void AddSample(long serverTick, double now, double roundTripTime)
    {
        // The offset is in ticks: the server tick plus the half round trip it took to arrive, less
        // local time; tick 1000 at now 10 s, 0.1 s RTT at 60 Hz gives 1000 + 3 - 600 = 403.
        var offset = serverTick + roundTripTime / 2 * TickRate - now * TickRate;
        // The first sample and any step larger than SnapThreshold replace the estimate outright,
        // without touching jitter or spacing.
        if (!_hasSample || Math.Abs(offset - _offsetTicks) > SnapThreshold)
        {
            _offsetTicks = offset;
            _hasSample = true;
            _lastSampleTick = serverTick;
            Adapt();
            return;
        }
        // Jitter is measured against the estimate before it moves toward this sample.
        _jitterTicks += (Math.Abs(offset - _offsetTicks) - _jitterTicks) * Smoothing;
        _offsetTicks += (offset - _offsetTicks) * Smoothing;
        // Repeated or older ticks leave the spacing alone, so reordered samples do not shrink it.
        if (serverTick > _lastSampleTick)
        {
            // Capped at the threshold so a pause does not throw the spacing out.
            _spacingTicks += (Math.Min(serverTick - _lastSampleTick, SnapThreshold) - _spacingTicks) * Smoothing;
            _lastSampleTick = serverTick;
        }
        Adapt();
    }

    /// <summary>Aims the delay at enough snapshot spacings to ride out a lost one, plus room for
    /// jitter beyond half a tick, within the set bounds. Adding delay is quick; taking it away is
    /// slow, so a burst is ridden out rather than followed.</summary>
    void Adapt()
    {
        // At 60 Hz with spacing 1, ratio 2 gives 0.033 s, below the 0.1 s floor; jitter of 3.5
        // ticks adds 2 × 3 / 60 = 0.1 s, for 0.2 s.
        var depth = Math.Clamp(
            Math.Max(InterpolationDelay, InterpolationRatio * _spacingTicks / TickRate)
                + 2 * Math.Max(0, _jitterTicks - 0.5) / TickRate,
            InterpolationDelay, Math.Max(InterpolationDelay, MaxInterpolationDelay));
        // The first adaptation takes the target outright instead of easing in from nothing.
        if (_appliedDelay < 0) { _appliedDelay = depth; return; }
        // The delay moves 10% toward a deeper target but 2% toward a shallower one per sample.
        _appliedDelay += (depth - _appliedDelay) * (depth > _appliedDelay ? 0.1 : 0.02);
    }

    /// <summary>The server's tick at the given local time, read on from the newest estimate.</summary>
    public double ServerTick(double now) => now * TickRate + _offsetTicks;

    /// <summary>The tick the view is reading at that clock time.</summary>
    public double InterpolationTick(double now) => ServerTick(now) - AppliedInterpolationDelay * TickRate;

    /// <summary>The tick a command about to be sent should be applied on: half a round trip and the
    /// command buffer ahead of the server clock, rounded up so it is not early.</summary>
    public long CommandTick(double now, double roundTripTime) =>
        (long)Math.Ceiling(ServerTick(now) + roundTripTime / 2 * TickRate + CommandBufferTicks);
}
