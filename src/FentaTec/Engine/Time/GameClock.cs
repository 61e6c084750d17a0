using FentaTec.Core.Numerics;

namespace FentaTec.Engine.Time;

/// <summary>Holds which action the frame loop takes for one pass.</summary>
public enum FrameAction
{
    /// <summary>A simulation tick is due - run rule and animation processing.</summary>
    Tick,

    /// <summary>Nothing is due; render the current simulation state.</summary>
    Render,

    /// <summary>
    /// Nothing is due and uncapped rendering is off; do no work this pass and
    /// yield the host until the next tick's due time.
    /// </summary>
    Idle,
}

/// <summary>
/// The engine's time service: simulation ticks a fixed number of times per second,
/// rendering happens between ticks and interpolates game positions by how far
/// through the current tick wall-clock time has advanced, and pause and menu time
/// are excluded from the measure.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>
/// The loop's decision is <see cref="Decide"/>: a tick when the next tick's due
/// time has passed, else a render when none has happened this tick (or rendering
/// is uncapped), else idle. After more than <see cref="MaxCatchUpTicks"/>
/// consecutive ticks without a render, no further tick is due until a frame
/// has been rendered.
/// </description></item>
/// <item><description>
/// Exclusion is a balanced, nestable span:
/// <see cref="BeginExcludedTime"/> opens it, <see cref="EndExcludedTime"/> closes
/// it, <see cref="ExcludeElapsed"/> adds a known span directly, and
/// <see cref="ExcludeTime"/> scopes a balanced region. Unbalanced calls are an
/// error, not silently corrected time.
/// </description></item>
/// </list>
/// </remarks>
public sealed class GameClock
{
    /// <summary>The original cap on simulation ticks per real second.</summary>
    public const int DefaultTickRate = 30;

    /// <summary>The catch-up cap - no tick is due after more than this many consecutive ticks without a render.</summary>
    public const int MaxCatchUpTicks = 10;

    /// <summary>The opening ticks guarded against running before a render (the original's first-frame guard).</summary>
    public const int GuardedStartupTicks = 3;

    /// <summary>The number of opening ticks and frames treated as startup.</summary>
    public const int ExcludedStartupCount = 2;

    private readonly ITimeSource _time;
    private int _exclusionDepth;
    private int _exclusionStart;

    public GameClock(ITimeSource time, int tickRate = DefaultTickRate)
    {
        ArgumentNullException.ThrowIfNull(time);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tickRate);

        _time = time;
        SetTickRate(tickRate);
    }

    /// <summary>Ticks per real second.</summary>
    public int TickRate { get; private set; }

    /// <summary>The ticks completed so far this session.</summary>
    public int TickCount { get; private set; }

    /// <summary>The frames completed so far — rendered frames and unscheduled ticks together.</summary>
    public int FrameCount { get; private set; }

    /// <summary>Consecutive ticks since the last render.</summary>
    public int CatchUpCount { get; private set; }

    /// <summary>Whether a frame has been rendered since the last tick.</summary>
    public bool HasRendered { get; private set; }

    /// <summary>The tick clock's origin - advanced by <see cref="AdvanceTimeBase"/>.</summary>
    public int TimeBaseMilliseconds { get; private set; }

    /// <summary>Milliseconds of excluded time within the current tick interval.</summary>
    public int ExcludedMilliseconds { get; private set; }

    /// <summary>The per-tick time adjustment; zero except during drift correction.</summary>
    public int TimeAdjustMilliseconds { get; set; }

    /// <summary>Whether an excluded-time region is open.</summary>
    public bool IsExcludingTime => _exclusionDepth > 0;

    /// <summary>
    /// Whether rendering should continue immediately after a frame instead of
    /// yielding for the remainder of a tick interval — the frame-rate-cap
    /// convention a host opts into rather than the original's behavior.
    /// </summary>
    public bool UncappedRenders { get; set; }

    /// <summary>Elapsed time on the time service, in milliseconds.</summary>
    public int Now => _time.Milliseconds;

    /// <summary>The precise instant last recorded by <see cref="MarkFrameInstant"/>.</summary>
    public double FrameInstantMilliseconds { get; private set; }

    /// <summary>Records the time service's precise reading as the current frame's instant.</summary>
    public double MarkFrameInstant()
    {
        FrameInstantMilliseconds = _time.PreciseMilliseconds;
        return FrameInstantMilliseconds;
    }

    /// <summary>
    /// The due time of the next tick: <see cref="TickCount"/> intervals from the
    /// clock's origin plus the excluded time, truncated to whole milliseconds.
    /// </summary>
    public long DueMilliseconds
    {
        get
        {
            // Excluded time moves the origin forward, which pushes every due time later by the
            // excluded span.
            int timeBase = TimeBaseMilliseconds + ExcludedMilliseconds;
            // Example: rate 30, TickCount 3, origin 1000 gives 1000/30*3 + 1000 = 1100.
            return IgiMath.Trunc(1000d / TickRate * TickCount + timeBase);
        }
    }

    /// <summary>Progress through the current tick interval, clamped to <c>[0, 1]</c>.</summary>
    /// <remarks>
    /// Used to interpolate positions between ticks. Both ends of the interval are
    /// computed from the clock's origin plus the current excluded time and
    /// truncated to whole milliseconds.
    /// </remarks>
    public float TickFraction(int nowMilliseconds) => TickFraction((double)nowMilliseconds);

    /// <summary>Progress through the current tick interval at a precise instant, clamped to <c>[0, 1]</c>.</summary>
    /// <remarks>
    /// The elapsed span wraps like a 32-bit millisecond counter, so a reading
    /// across the counter's wrap still measures the right distance.
    /// </remarks>
    public float TickFraction(double nowMilliseconds)
    {
        // Before the first tick there is no interval to interpolate, so renders show the full
        // state.
        if (TickCount == 0)
        {
            return 1f;
        }

        int timeBase = TimeBaseMilliseconds + ExcludedMilliseconds;
        // The current interval starts at the previous tick's due time. Example: rate 30, TickCount
        // 1, origin 0 gives a start of 0, a due time of 33 and an interval of 33.
        int duePrecise = (int)IgiMath.Trunc(1000d / TickRate * (TickCount - 1) + timeBase);
        int interval = (int)DueMilliseconds - duePrecise;
        // This keeps the division below from dividing by zero.
        if (interval <= 0)
        {
            return 1f;
        }

        double elapsed = nowMilliseconds - duePrecise;
        // Brings a span measured across the 32-bit wrap back into signed range.
        if (elapsed > int.MaxValue)
        {
            elapsed -= uint.MaxValue + 1.0;
        }
        else if (elapsed < int.MinValue)
        {
            elapsed += uint.MaxValue + 1.0;
        }

        return (float)System.Math.Clamp(elapsed / interval, 0d, 1d);
    }

    /// <summary>Decides the loop's next action from the current time and state.</summary>
    public FrameAction Decide(int nowMilliseconds)
    {
        if (IsTickDue(nowMilliseconds))
        {
            return FrameAction.Tick;
        }

        // One render per tick interval; further renders happen only when uncapped.
        return !HasRendered || UncappedRenders ? FrameAction.Render : FrameAction.Idle;
    }

    /// <summary>Whether the next simulation tick's due time has passed.</summary>
    /// <remarks>
    /// The same test the loop's <see cref="Decide"/> uses. Returns true when the
    /// tick should run: past its due time, within the catch-up cap, and - during
    /// the guarded opening ticks - only once a frame has been rendered.
    /// </remarks>
    public bool IsTickDue(int nowMilliseconds)
    {
        // A tick becomes due only strictly after its due time.
        if (nowMilliseconds <= (int)DueMilliseconds)
        {
            return false;
        }

        // Ticks stay due while CatchUpCount is at most 10, so up to 11 run back to back before a
        // render is required.
        if (CatchUpCount > MaxCatchUpTicks)
        {
            return false;
        }

        // The first three ticks wait for a render. From tick 3 on, a tick may run without one.
        return HasRendered || TickCount >= GuardedStartupTicks;
    }

    /// <summary>Whether the current tick is one of the opening startup ticks.</summary>
    public bool IsStartupTick => TickCount < ExcludedStartupCount;

    /// <summary>Whether the current frame is one of the opening startup frames.</summary>
    public bool IsStartupFrame => FrameCount < ExcludedStartupCount;

    /// <summary>One scheduled tick completed without rendering; renders happen between ticks.</summary>
    public void CompleteTick()
    {
        TickCount++;
        // Clearing this lets Decide return Render once before the next tick.
        HasRendered = false;
        CatchUpCount++;
    }

    /// <summary>One frame was rendered, closing the run of ticks.</summary>
    public void CompleteRender()
    {
        FrameCount++;
        HasRendered = true;
        CatchUpCount = 0;
    }

    /// <summary>A tick run outside the schedule: it counts as both a tick and a frame.</summary>
    public void CompleteUnscheduledFrame()
    {
        // Leaves HasRendered and CatchUpCount unchanged.
        TickCount++;
        FrameCount++;
    }

    /// <summary>Changes the tick rate, resetting progress through the current tick.</summary>
    public void SetTickRate(int tickRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tickRate);

        // The tick clock restarts from the current instant, so due times computed
        // at the new rate never reach back before the change.
        TimeBaseMilliseconds = _time.Milliseconds;
        // Time excluded before the change no longer counts, because the origin is the current
        // instant.
        ExcludedMilliseconds = 0;
        TickCount = 0;
        FrameCount = 0;
        TickRate = tickRate;
        // With HasRendered set, Decide idles until the first tick. That first tick also passes the
        // startup guard without waiting for a render.
        HasRendered = true;
    }

    /// <summary>
    /// Resynchronizes the tick clock after one tick has overshot its window, so an
    /// overshoot costs one tick of drift rather than a burst of catch-up ticks
    /// that would only truncate still more of the next interval.
    /// </summary>
    public void ResetDrift()
    {
        // The origin is left where it is. Only the catch-up run, the adjustment and the excluded
        // time reset.
        CatchUpCount = 0;
        TimeAdjustMilliseconds = 0;
        ExcludedMilliseconds = 0;
    }

    /// <summary>
    /// Copies the running scheduler identity from <paramref name="other"/>.
    /// </summary>
    /// <remarks>
    /// A restart slot must accept the revived world, including the revived
    /// world's tick rate. Keeping the old world's rate while taking its tick and
    /// render counts would make the first scheduled frame an unscheduled frame.
    /// Deliberately distinct from <see cref="SetTickRate"/>: a title's authored
    /// startup rate must not restart the startup exclusion established here.
    /// </remarks>
    public void AdoptScheduleFrom(GameClock other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // The exclusion depth and start are not copied, so an open region stays with this clock.
        TickRate = other.TickRate;
        TickCount = other.TickCount;
        FrameCount = other.FrameCount;
        CatchUpCount = other.CatchUpCount;
        HasRendered = other.HasRendered;
        TimeBaseMilliseconds = other.TimeBaseMilliseconds;
        ExcludedMilliseconds = other.ExcludedMilliseconds;
        TimeAdjustMilliseconds = other.TimeAdjustMilliseconds;
    }

    /// <summary>
    /// Advances the tick clock's origin by the current render interval's time
    /// adjust — the per-render step of the original's
    /// scheduling policy.
    /// </summary>
    public void AdvanceTimeBase()
    {
        TimeBaseMilliseconds += TimeAdjustMilliseconds;
    }

    /// <summary>Opens an excluded-time region; nested regions keep the outermost start.</summary>
    /// <remarks>
    /// A region must close on the handler's exceptional path too
    /// (<see cref="ExcludeTime"/> scopes one).
    /// </remarks>
    public void BeginExcludedTime()
    {
        // Only the outermost Begin records the start.
        if (_exclusionDepth == 0)
        {
            _exclusionStart = _time.Milliseconds;
        }

        _exclusionDepth++;
    }

    /// <summary>Closes the innermost excluded-time region, accumulating its elapsed span.</summary>
    /// <exception cref="InvalidOperationException">No region is open.</exception>
    public void EndExcludedTime()
    {
        if (_exclusionDepth == 0)
        {
            throw new InvalidOperationException("EndExcludedTime was called without a matching BeginExcludedTime.");
        }

        // Inner Ends only decrement the depth. The span is added once, when the outermost region
        // closes.
        if (--_exclusionDepth == 0)
        {
            // Example: a region from 5000 to 5400 adds 400 ms, moving every due time 400 ms later.
            ExcludedMilliseconds += _time.Milliseconds - _exclusionStart;
            _exclusionStart = 0;
        }
    }

    /// <summary>Adds a known span of excluded time directly - the original's per-render adjustment.</summary>
    public void ExcludeElapsed(int milliseconds)
    {
        // Ignored while a region is open, so the span is not counted twice. Zero or negative spans
        // do nothing.
        if (milliseconds > 0 && _exclusionDepth == 0)
        {
            ExcludedMilliseconds += milliseconds;
        }
    }

    /// <summary>Opens a balanced excluded-time region that closes at the end of the returned scope.</summary>
    public ExcludedTimeScope ExcludeTime()
    {
        BeginExcludedTime();
        return new ExcludedTimeScope(this);
    }
}
