using System.Diagnostics;

namespace FentaTec.Platform.Desktop;

/// <summary>
/// Paces the main loop to an absolute schedule.
/// </summary>
/// <remarks>
/// The schedule advances by a fixed period on each wait instead of measuring each frame and sleeping
/// for a fraction of it.
/// </remarks>
public sealed class DesktopFramePacer : IFramePacer
{
    private const double SpinMilliseconds = 1.5;

    private long _nextDeadline = -1;

    /// <inheritdoc />
    public void Pace(int targetHertz)
    {
        // A zero or negative rate disables pacing and clears the schedule, so the next positive
        // rate starts fresh.
        if (targetHertz <= 0)
        {
            Reset();
            return;
        }

        // Integer division truncates, so the real rate is slightly above target; with a 10 MHz
        // clock at 60 Hz the period is 166666 ticks.
        var period = Stopwatch.Frequency / targetHertz;
        var now = Stopwatch.GetTimestamp();

        // The first frame only anchors the schedule, and a frame that overran the deadline by more
        // than one period reanchors it instead of waiting out a backlog - a suspended process must not
        // replay the ticks it lost as fast as the CPU allows.
        if (_nextDeadline < 0 || now - _nextDeadline > period)
        {
            _nextDeadline = now + period;

            return;
        }

        // Sleep while the deadline is far away and spin for the last stretch, since sleep granularity
        // varies by platform and can be a whole scheduler tick.
        var spinTicks = (long)(SpinMilliseconds * Stopwatch.Frequency / 1000);

        while (true)
        {
            var remaining = _nextDeadline - Stopwatch.GetTimestamp();

            if (remaining <= 0)
            {
                break;
            }

            if (remaining > spinTicks)
            {
                Thread.Sleep(1);
            }
            else
            {
                Thread.SpinWait(64);
            }
        }

        // Advancing from the old deadline rather than from now keeps small lateness from
        // accumulating into drift.
        _nextDeadline += period;
    }

    /// <inheritdoc />
    public void Reset() => _nextDeadline = -1;
}
