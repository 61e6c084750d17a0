namespace FentaTec.Engine.Time;

/// <summary>
/// The wall-clock time source: elapsed milliseconds from the host's monotonic
/// timer, the `timeGetTime` analogue.
/// </summary>
public sealed class SystemTimeSource : ITimeSource
{
    // The timer reading at construction; every reading is measured from it.
    private readonly long _preciseBias = System.Diagnostics.Stopwatch.GetTimestamp();

    /// <summary>Creates a time source whose epoch is the moment of construction.</summary>
    public SystemTimeSource()
    {
    }

    /// <summary>
    /// Derived from the precise reading, so the two readings always agree on whole milliseconds.
    /// </summary>
    public int Milliseconds => (int)System.Math.Truncate(PreciseMilliseconds);

    /// <inheritdoc />
    public double PreciseMilliseconds
    {
        get
        {
            // Converts Stopwatch ticks since construction into milliseconds.
            double milliseconds = (System.Diagnostics.Stopwatch.GetTimestamp() - _preciseBias)
                * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // Wraps like a signed 32-bit millisecond counter.
            milliseconds %= uint.MaxValue + 1.0;
            // Example: a reading of 2^31 ms maps to -2^31, as a signed 32-bit counter would.
            return milliseconds <= int.MaxValue ? milliseconds : milliseconds - uint.MaxValue - 1.0;
        }
    }
}
