namespace FentaTec.Host.Services;

/// <summary>
/// The host as the <see cref="TimeOfDay"/> subsystem consumes it: the three live
/// properties sampled each frame. Extracted from <c>App</c> as the time-of-day
/// extraction; it names the seam the way the other extractions' named seams do.
/// </summary>
internal interface ITimeOfDayHost
{
    /// <summary>Whether weather is falling right now.</summary>
    bool WeatherFalls { get; }

    /// <summary>Wall-clock milliseconds since the loop started.</summary>
    int Milliseconds { get; }
}
