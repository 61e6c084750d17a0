using GarnoVik.Core.Numerics;

namespace GarnoVik.Engine.Time;

/// <summary>
/// Begins excluding time when constructed and stops excluding it when it is disposed.
/// </summary>
public struct ExcludedTimeScope : IDisposable
{
    private GameClock? _clock;

    internal ExcludedTimeScope(GameClock clock) => _clock = clock;

    /// <summary>Ends this exclusion scope. Disposing a second time has no effect.</summary>
    public void Dispose()
    {
        // The clock is cleared before ending, so a copied scope disposed twice still ends the
        // exclusion only once per copy that held it.
        GameClock? clock = _clock;
        _clock = null;
        clock?.EndExcludedTime();
    }
}

/// <summary>
/// The timing policy of a level's game thread. It does not own a clock; it answers questions of the
/// shape this game has always asked.
/// </summary>
/// <remarks>
/// The original engine's <c>RenderJob::Prepare</c> did all of this by comparing integer
/// milliseconds against three numbers: <c>Frames.Qt</c> (ticks completed),
/// <c>Frames.Times</c> (frames completed), and <c>FrameSystem.ExcludedTimes</c> (a second time base
/// advanced by the part of the game's own pauses that are excluded). The tick that is due once the
/// elapsed time, less the excluded time, reaches <c>Frames.Qt * 1000 / tickRate</c> is sent as it
/// is; otherwise, when a new frame has been requested, the task tree only renders. Tasks read the
/// tick number off the job.
/// </remarks>
public sealed class GameClock
{
    /// <summary>MISCINI's <c>FrameTimesPerSecond</c>, before the mod file may override it.</summary>
    public const int DefaultTickRate = 30;

    /// <summary>How many ticks one iteration may owe before it renders so as not to starve.</summary>
    public const int MaxCatchUpTicks = 10;

    /// <summary>
    /// How many ticks are guarded <i>before the first render</i> —
    /// <c>RenderJob::Prepare</c>'s <c>Qt &lt; 3</c>: below it a tick is only taken once a frame
    /// has been rendered.
    /// </summary>
    public const int GuardedStartupTicks = 3;

    /// <summary>
    /// How many ticks — the first frame's and the second's — are <i>excluded</i> from the time
    /// base, so that the device could be reset without the game losing time: <c>Frames.Qt &lt; 2</c>.
    /// </summary>
    public const int ExcludedStartupCount = 2;

    private readonly ITimeSource _time;

    public GameClock(ITimeSource time, int tickRate = DefaultTickRate)
    {
        ArgumentNullException.ThrowIfNull(time);
        // Zero would make 1000.0 / TickRate infinite in every due-time calculation.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tickRate);
        _time = time;
        SetTickRate(tickRate);
    }

    /// <summary>The tick rate. <c>Frames.TimeMultiplier</c>.</summary>
    public int TickRate { get; private set; }

    /// <summary>Ticks taken. <c>Frames.Qt</c>.</summary>
    public int TickCount { get; private set; }

    /// <summary>Frames rendered. <c>Frames.Times</c>.</summary>
    public int FrameCount { get; private set; }

    /// <summary>
    /// How many ticks have been taken since the last render — the catch-up counter.
    /// <c>Frames.ScreenFromScreen</c>, kept here as a count rather than a flag.
    /// </summary>
    public int CatchUpCount { get; private set; }

    /// <summary>True once a frame has been rendered since the last tick.</summary>
    public bool HasRendered { get; private set; }

    /// <summary>
    /// The base of the time clock since the last tick-rate reset — <c>FrameSystem.TimeBase</c>.
    /// </summary>
    public int TimeBaseMilliseconds { get; private set; }

    /// <summary>
    /// Time excluded from the clock, the analogue of <c>FrameSystem.ExcludedTimes</c>. It advances
    /// when an excluded-time span ends.
    /// </summary>
    public int ExcludedMilliseconds { get; private set; }

    /// <summary>
    /// The allowed drift between the time base and the ticks, <c>FrameTimeAdjust</c>.
    /// </summary>
    public int TimeAdjustMilliseconds { get; set; }

    /// <summary>
    /// Whether span time conversions should exclude real time, `Frames.IsExcludingTime`.
    /// </summary>
    public bool IsExcludingTime => _exclusionDepth > 0;

    private int _exclusionDepth;
    private int _exclusionStart;

    /// <summary>
    /// Render on every iteration rather than only after a tick — the inverse of
    /// <c>Game.LimitedFPS</c>. Clear by default.
    /// </summary>
    public bool UncappedRenders { get; set; }

    /// <summary>The current time, in the units the original used throughout. <c>TimeGetTime()</c>.</summary>
    public int Now => _time.Milliseconds;

    /// <summary>
    /// Captures the precise time for one frame, <c>RenderJob::CreateFrame</c>'s
    /// <c>QueryPerformanceCounter</c> sample.
    /// </summary>
    public double FrameInstantMilliseconds { get; private set; }

    /// <summary>
    /// Give this frame a precise time instant while keeping the integer clock reads intact.
    /// </summary>
    public double MarkFrameInstant()
    {
        FrameInstantMilliseconds = _time.PreciseMilliseconds;
        return FrameInstantMilliseconds;
    }

    /// <summary>
    /// The time a tick falls due: <c>Qt * 1000 / tickRate + TimeBase + ExcludedTimes</c>, as an
    /// exact count.
    /// </summary>
    public long DueMilliseconds
    {
        get
        {
            // Example at 30 ticks per second, base 5000 and 200 excluded: tick 3 falls due at
            // Trunc(33.33 * 3 + 5200) = 5300.
            int scale = TimeBaseMilliseconds + ExcludedMilliseconds;
            return IgiMath.Trunc((1000.0 / TickRate) * TickCount + scale);
        }
    }

    /// <summary>
    /// How far into the previous tick's interval a render falls — `(CurrentFrame -
    /// LastTickTerminated) / TimeDifference`, clamped to the range 0 to 1.
    /// </summary>
    public float TickFraction(int nowMilliseconds) => TickFraction((double)nowMilliseconds);

    /// <inheritdoc cref="TickFraction(int)"/>
    public float TickFraction(double nowMilliseconds)
    {
        // Before the first tick there is no previous interval, so a render counts as fully through
        // it.
        if (TickCount == 0)
        {
            return 1;
        }

        int scale = TimeBaseMilliseconds + ExcludedMilliseconds;
        int lastTick = (int)IgiMath.Trunc(1000.0 / TickRate * (TickCount - 1) + scale);
        // At 30 ticks per second the span alternates between 33 and 34 milliseconds because each
        // due time is truncated separately.
        int span = (int)DueMilliseconds - lastTick;
        // A non-positive span would divide by zero or flip the sign of the fraction.
        if (span <= 0)
        {
            return 1;
        }

        double elapsed = nowMilliseconds - lastTick;
        // Wrap like the 32-bit integer clock difference.
        if (elapsed > int.MaxValue)
        {
            // Adding or subtracting 2^32 maps the difference back into the signed 32-bit range, as
            // an int subtraction across the wrap would.
            elapsed -= unchecked((double)uint.MaxValue + 1);
        }
        else if (elapsed < int.MinValue)
        {
            elapsed += unchecked((double)uint.MaxValue + 1);
        }

        return (float)Math.Clamp(elapsed / span, 0, 1);
    }

    /// <summary>What the game thread does on its next iteration — the loop body of <c>RenderJob::Execute</c>.</summary>
    public FrameAction Decide(int nowMilliseconds)
    {
        if (IsTickDue(nowMilliseconds))
        {
            return FrameAction.Tick;
        }

        // `Frames.IsNewFrameRequested || !Game.LimitedFPS`.
        return HasRendered && !UncappedRenders
            ? FrameAction.Idle
            : FrameAction.Render;
    }

    /// <summary>
    /// Whether a tick falls due and may be taken now: the due time has passed, no more than
    /// <see cref="MaxCatchUpTicks"/> are owed, and either a render has already happened or the
    /// guarded startup is over. This is everything <see cref="Decide"/> grants a tick.
    /// </summary>
    public bool IsTickDue(int nowMilliseconds)
    {
        // Strictly after the due time; a reading exactly equal to it does not yet take the tick.
        if (nowMilliseconds <= (int)DueMilliseconds)
        {
            return false;
        }

        // Once more than MaxCatchUpTicks ticks have run without a render, ticks are withheld until
        // CompleteRender clears the count.
        if (CatchUpCount > MaxCatchUpTicks)
        {
            return false;
        }

        // During the first GuardedStartupTicks ticks a tick waits for a render in between.
        return HasRendered || TickCount >= GuardedStartupTicks;
    }

    /// <summary>The excluded startup ticks, `Frames.Qt &lt; 2`.</summary>
    public bool IsStartupTick => TickCount < ExcludedStartupCount;

    /// <summary>The analogous test for frames — <c>Frames.Times &lt; 2</c>.</summary>
    public bool IsStartupFrame => FrameCount < ExcludedStartupCount;

    public void CompleteTick()
    {
        TickCount++;
        HasRendered = false;
        // Counts ticks since the last render for the catch-up limit in IsTickDue.
        CatchUpCount++;
    }

    public void CompleteRender()
    {
        FrameCount++;
        HasRendered = true;
        // A render pays off the whole catch-up debt.
        CatchUpCount = 0;
    }


    /// <summary>
    /// A frame in which no tick is to be sent, yet a synchronous command still wants the whole
    /// sequence — <c>Render::RenderScene(false)</c>'s <c>!ScheduledRender</c> path, which takes its
    /// frame <i>without</i> the task tree. Both the tick and the frame counters advance; the
    /// catch-up count and the render flag are left as they are.
    /// </summary>
    public void CompleteUnscheduledFrame()
    {
        TickCount++;
        FrameCount++;
    }

    /// <summary>
    /// Sets the tick rate and restarts the clock: the time base moves to the current time, the
    /// excluded time and the tick and frame counts are zeroed, and the clock counts as rendered.
    /// </summary>
    public void SetTickRate(int tickRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tickRate);
        // Rebasing on the current time puts tick 0 due at once, so the schedule restarts from now.
        TimeBaseMilliseconds = _time.Milliseconds;
        ExcludedMilliseconds = 0;
        TickCount = 0;
        FrameCount = 0;

        TickRate = tickRate;
        // Counting as rendered lets the first tick after a reset go ahead without waiting for a
        // frame.
        HasRendered = true;
    }

    /// <summary>
    /// Clears the catch-up count, the drift allowance and the excluded time.
    /// </summary>
    public void ResetDrift()
    {
        CatchUpCount = 0;
        TimeAdjustMilliseconds = 0;
        // ExcludedMilliseconds is zeroed here without touching the time base, so due times move
        // earlier by the excluded amount.
        ExcludedMilliseconds = 0;
    }

    /// <summary>
    /// Adopt the tick rate, time base, counters, and drift allowance of another clock without calling
    /// <see cref="SetTickRate"/>. This is the task timer's binding step (<c>CGTimer::Create</c>
    /// copies the host frame system's <c>FrameTime</c> values into the timer class).
    /// </summary>
    public void AdoptScheduleFrom(GameClock other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Fields are copied directly so the time base is not re-read from this clock's own time
        // source.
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
    /// Advances the time base by the allowed drift: `CGFrameSystem::PrepareNextFrame`'s
    /// `TimeBase += TimeAdjust`. With the adjust at zero this is a no-op.
    /// </summary>
    public void AdvanceTimeBase() => TimeBaseMilliseconds += TimeAdjustMilliseconds;

    /// <summary>
    /// Marks the start of an engine span whose real time must not reach the game's fixed time axis —
    /// <c>Frames::BeginExcludingTime</c>, a counted re-entrancy guard whose outermost
    /// <see cref="EndExcludedTime"/> folds the elapsed real clock span into
    /// <see cref="ExcludedMilliseconds"/>. The time source is read only at outermost entry and exit.
    /// </summary>
    public void BeginExcludedTime()
    {
        // Only the outermost Begin samples the time, so nested spans are not counted twice.
        if (_exclusionDepth == 0)
        {
            _exclusionStart = _time.Milliseconds;
        }

        _exclusionDepth++;
    }

    /// <summary>Ends the innermost excluded-time span opened with <see cref="BeginExcludedTime"/>.</summary>
    public void EndExcludedTime()
    {
        if (_exclusionDepth == 0)
        {
            // An unmatched End would drive the depth negative and leave IsExcludingTime false for
            // every later Begin.
            throw new InvalidOperationException("EndExcludedTime was called without a matching BeginExcludedTime.");
        }

        if (--_exclusionDepth == 0)
        {
            // Example: a span from 1200 to 1450 moves every later due time 250 milliseconds later.
            ExcludedMilliseconds += _time.Milliseconds - _exclusionStart;
            _exclusionStart = 0;
        }
    }

    /// <summary>Begin a structured excluded-time span; dispose the returned value to end it.</summary>
    public ExcludedTimeScope ExcludeTime()
    {
        BeginExcludedTime();
        return new ExcludedTimeScope(this);
    }
}
