namespace FentaTec.Engine.Time;

/// <summary>
/// The time service under the game loop. Bound once by the host and treated as
/// constant afterwards; the clock samples it once per pass so every
/// comparison inside one pass sees the same instant.
/// </summary>
public interface ITimeSource
{
    /// <summary>Elapsed time since the source's own epoch, in milliseconds.</summary>
    int Milliseconds { get; }

    /// <summary>
    /// Elapsed milliseconds with any sub-millisecond part the source can offer;
    /// by default the whole-millisecond reading.
    /// </summary>
    double PreciseMilliseconds => Milliseconds;
}

/// <summary>A deterministic time source for tests: time advances only on request.</summary>
public sealed class ManualTimeSource : ITimeSource
{
    public ManualTimeSource(int milliseconds = 0)
    {
        Milliseconds = milliseconds;
    }

    /// <inheritdoc />
    public int Milliseconds { get; set; }

    /// <summary>Advances the clock by <paramref name="milliseconds"/>.</summary>
    public void Advance(int milliseconds)
    {
        // Advance never moves time backward. The setter has no such check.
        ArgumentOutOfRangeException.ThrowIfNegative(milliseconds);
        Milliseconds += milliseconds;
    }
}
