namespace FentaTec.Engine.Time;

/// <summary>The disposable that ends a region of excluded time.</summary>
/// <remarks>
/// Wrapping the region in a scope is the idiomatic way to keep
/// Begin and End balanced, including across early return and exception.</remarks>
public struct ExcludedTimeScope : System.IDisposable
{
    private GameClock? _clock;

    internal ExcludedTimeScope(GameClock clock)
    {
        _clock = clock;
    }

    /// <summary>Ends the excluded region; further calls do nothing.</summary>
    public void Dispose()
    {
        // The field is cleared before ending the region, so a second Dispose on this value does
        // nothing.
        var clock = _clock;
        _clock = null;
        clock?.EndExcludedTime();
    }
}
