namespace GarnoVik.Engine.Time;

/// <summary>
/// A millisecond time source. The original reads <c>TimeGetTime()</c>, the multimedia timer, which
/// reports a 32-bit millisecond count that wraps. The property that matters is that successive
/// readings within a session never go backwards.
/// </summary>
public interface ITimeSource
{
    int Milliseconds { get; }

    /// <summary>
    /// A sub-millisecond reading of the same clock, for the render instant. The original samples
    /// <c>QueryPerformanceCounter</c> for it.
    /// </summary>
    double PreciseMilliseconds => Milliseconds;
}

/// <summary>
/// A clock advanced by hand, for tests of the tick schedule.
/// </summary>
public sealed class ManualTimeSource : ITimeSource
{
    public ManualTimeSource(int milliseconds = 0) => Milliseconds = milliseconds;

    public int Milliseconds { get; set; }

    public void Advance(int milliseconds)
    {
        // Negative steps are refused so the clock never goes backwards.
        ArgumentOutOfRangeException.ThrowIfNegative(milliseconds);
        Milliseconds += milliseconds;
    }
}

/// <summary>
/// The process's time source. A <c>Stopwatch</c> whose millisecond readings wrap at 32 bits, as the
/// original's did, since the tick schedule's due times are fixed points in that timeline.
/// </summary>
public sealed class SystemTimeSource : ITimeSource
{
    // The readings are relative to when this source was constructed.
    private readonly long _preciseBias = System.Diagnostics.Stopwatch.GetTimestamp();

    /// <summary>
    /// Truncation toward zero keeps the integer reading consistent with the precise one for
    /// negative wrapped values.
    /// </summary>
    public int Milliseconds => (int)Math.Truncate(PreciseMilliseconds);

    public double PreciseMilliseconds
    {
        get
        {
            double milliseconds = (System.Diagnostics.Stopwatch.GetTimestamp() - _preciseBias) * 1000d /
                                  System.Diagnostics.Stopwatch.Frequency;
            // The remainder keeps the value below 2^32, and the subtraction after it folds the
            // upper half into negative ints, as a 32-bit counter wraps.
            milliseconds %= unchecked((double)uint.MaxValue + 1);
            return milliseconds > int.MaxValue
                ? milliseconds - (unchecked((double)uint.MaxValue + 1))
                : milliseconds;
        }
    }
}
