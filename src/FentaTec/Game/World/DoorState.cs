/*
 * Moves a door's swing angle and slide fraction toward open or closed targets, one step per Tick
 * call, with the latch flag choosing the target. The command methods and RunConditions change only
 * the latch and related fields; the next Tick does the moving, clamps at the target and recomputes
 * the settled flags. Capture and Apply copy state into and out of a Start snapshot, which serves
 * both the level-start reset and Exchange. Apply also arms a replace flag, so the following Tick
 * reports both samples as changed. Tick saves the previous samples before stepping, so callers can
 * interpolate between the two poses.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Saves;

namespace FentaTec.Game.World;

/// <summary>
/// Runtime door pose with authored open rate and optional linear slide.
/// </summary>
public sealed class DoorState : IExchangedState, ISavedState
{
    /// <summary>
    /// Snapshot of the mutable door state; previous samples are not stored, because Apply sets them
    /// equal to the restored values and so nothing interpolates across a restore.
    /// </summary>
    private readonly record struct Start(
        float Angle,
        float Slide,
        bool Latch,
        int TicksOpen,
        bool IsFullyOpen,
        bool IsFullyClosed,
        bool WasFullyOpen,
        bool WasFullyClosed);

    /// <summary>
    /// Converts open time into a per-tick step; for example, 90 degrees over 1.5 seconds moves 90 /
    /// (1.5 * 30) = 2 degrees per tick.
    /// </summary>
    private const float TicksPerSecond = 30f;

    private readonly float _maxAngleDegrees;
    private readonly float _openTimeSeconds;
    private readonly bool _slides;
    private readonly float _slideLength;

    private float _angleDegrees;
    private float _slide;
    private bool _latch;
    private int _ticksOpen;
    /// <summary>
    /// Set by Apply and cleared by the next Tick, which then reports a swing (and a slide, for
    /// sliding doors) even when nothing moved, so observers pick up the restored pose.
    /// </summary>
    private bool _replace;
    private Start _start;

    public DoorState(
        float maxAngleDegrees,
        float openTimeSeconds,
        bool slides = false,
        float initialSlide = 0f,
        float slideLength = 1f)
    {
        _maxAngleDegrees = maxAngleDegrees;
        _openTimeSeconds = openTimeSeconds;
        _slides = slides;
        _slide = initialSlide;
        _slideLength = slideLength;
        // Matching the previous slide to the initial slide keeps the first frame from
        // interpolating from zero.
        PreviousSlideFraction = initialSlide;
        // Set before MarkLevelStart so the captured level-start snapshot records a closed door.
        IsFullyClosed = true;
        MarkLevelStart();
    }

    public float AngleDegrees => _angleDegrees;
    public float PreviousAngleDegrees { get; private set; }
    public float SlideFraction => _slide;
    public float PreviousSlideFraction { get; private set; }

    /// <summary>True when the swing sample changed during the latest Tick call.</summary>
    public bool SwungThisTick { get; private set; }

    /// <summary>True when the slide sample changed during the latest Tick call.</summary>
    public bool SlidThisTick { get; private set; }

    /// <summary>Any sample changed during this tick; command intent can change with no sample.</summary>
    public bool TransformChangedThisTick => SwungThisTick || SlidThisTick;

    public bool IsFullyOpen { get; private set; }
    public bool IsFullyClosed { get; private set; }
    public bool WasFullyOpen { get; private set; }

    /// <summary>
    /// True when the door was settled fully closed before the latest Tick call.
    /// </summary>
    public bool WasFullyClosed { get; private set; } = true;
    public int TicksOpen => _ticksOpen;

    /// <summary>
    /// 0 when fully open (checked first), 1 when fully closed, otherwise 2 or 3 for mid-flight,
    /// depending on whether the latch is set.
    /// </summary>
    public int UseState
    {
        get
        {
            if (IsFullyOpen)
                return 0;
            if (IsFullyClosed)
                return 1;
            return _latch ? 2 : 3;
        }
    }

    public bool HasTicked { get; private set; }

    /// <summary>
    /// The settled flags are passed by value, while the latch and open-tick counter are passed by
    /// reference, so the callee may change them.
    /// </summary>
    public void RunConditions(Func<bool> open, Func<bool> close)
        => DoorExpressions.Command(IsFullyClosed, IsFullyOpen, ref _latch, ref _ticksOpen, open, close);

    public void MarkLevelStart()
        => _start = Capture();

    public void ResetToLevelStart()
        => Apply(in _start);

    void IExchangedState.Exchange(StateExchange exchange)
    {
        var captured = Capture();
        // One call path serves both directions: when writing, the returned values are discarded;
        // when reading, they form the new state. Reordering these calls changes the exchanged
        // layout.
        var state = new Start(
            exchange.Real(captured.Angle),
            exchange.Real(captured.Slide),
            exchange.Bool(captured.Latch),
            exchange.Int(captured.TicksOpen),
            exchange.Bool(captured.IsFullyOpen),
            exchange.Bool(captured.IsFullyClosed),
            exchange.Bool(captured.WasFullyOpen),
            exchange.Bool(captured.WasFullyClosed));
        if (exchange.IsReading)
            Apply(in state);
    }

    private Start Capture()
        => new(
            _angleDegrees,
            _slide,
            _latch,
            _ticksOpen,
            IsFullyOpen,
            IsFullyClosed,
            WasFullyOpen,
            WasFullyClosed);

    private void Apply(in Start state)
    {
        _angleDegrees = state.Angle;
        _slide = state.Slide;
        _latch = state.Latch;
        _ticksOpen = state.TicksOpen;
        PreviousAngleDegrees = state.Angle;
        PreviousSlideFraction = state.Slide;
        IsFullyOpen = state.IsFullyOpen;
        IsFullyClosed = state.IsFullyClosed;
        WasFullyOpen = state.WasFullyOpen;
        WasFullyClosed = state.WasFullyClosed;
        _replace = true;
    }

    public void Toggle() => _latch = !_latch;

    public void CommandOpen() => _latch = true;

    public void CommandClosed() => _latch = false;

    public bool IsCommandedOpen => _latch;

    /// <summary>
    /// Latches the door open and clears both settled flags.
    /// </summary>
    public void Reopen()
    {
        // Unlike CommandOpen, this clears the settled flags at once, so UseState reports 2 before
        // the next Tick runs.
        _latch = true;
        IsFullyOpen = false;
        IsFullyClosed = false;
    }

    /// <summary>
    /// Advances the door angle and slide by one game tick. Clears both
    /// <see cref="IsFullyOpen"/> and <see cref="IsFullyClosed"/> while either sample is mid-flight.
    /// </summary>
    public void Tick()
    {
        HasTicked = true;
        // Captured before stepping so the Previous and Was values describe the pose at the end of
        // the prior tick.
        PreviousAngleDegrees = _angleDegrees;
        PreviousSlideFraction = _slide;
        WasFullyOpen = IsFullyOpen;
        WasFullyClosed = IsFullyClosed;
        SwungThisTick = false;
        SlidThisTick = false;

        var targetAngle = _latch ? _maxAngleDegrees : 0f;
        if (targetAngle != _angleDegrees)
        {
            // The absolute value keeps the step positive; the direction comes from comparing
            // against the target, so a negative max angle swings the door the other way.
            var step = X87.Abs((X87)_maxAngleDegrees) / ((X87)_openTimeSeconds * (X87)TicksPerSecond);
            if (_angleDegrees < targetAngle)
            {
                var advanced = step + (X87)_angleDegrees;
                _angleDegrees = advanced.F;
                // Overshoot snaps exactly onto the target, so the last step may be shorter
                // (2-degree steps from 89 end at 90) and the equality test below can mark the door
                // settled.
                if (advanced.Value > targetAngle)
                    _angleDegrees = targetAngle;
            }
            else if (_angleDegrees > targetAngle)
            {
                var advanced = (X87)_angleDegrees - step;
                _angleDegrees = advanced.F;
                if (advanced.Value < targetAngle)
                    _angleDegrees = targetAngle;
            }

            SwungThisTick = true;
        }

        var targetSlide = _latch ? 1f : 0f;
        // A non-sliding door has its slide set straight to 0 or 1 from the latch, without flagging
        // a slide.
        if (!_slides || _slide == targetSlide)
        {
            _slide = targetSlide;
        }
        else
        {
            // Slide length cancels out, leaving 1 / (openTime * 30) per tick; for example, 2
            // seconds gives 1/60. A full slide therefore takes as many ticks as a full swing.
            var step = (X87)_slideLength / ((X87)_openTimeSeconds * (X87)TicksPerSecond) / (X87)_slideLength;
            if (_slide < targetSlide)
            {
                var advanced = step + (X87)_slide;
                _slide = advanced.F;
                if (advanced.Value > targetSlide)
                    _slide = targetSlide;
            }
            else if (_slide > targetSlide)
            {
                var advanced = (X87)_slide - step;
                _slide = advanced.F;
                if (advanced.Value < targetSlide)
                    _slide = targetSlide;
            }

            SlidThisTick = true;
        }

        if (_replace)
        {
            _replace = false;
            SwungThisTick = true;
            SlidThisTick = _slides;
        }

        // Settled only when both samples sit on their targets; it counts as closed only when both
        // targets are zero, otherwise as open.
        if (_angleDegrees == targetAngle && _slide == targetSlide)
        {
            var closed = targetAngle == 0f && targetSlide == 0f;
            IsFullyClosed = closed;
            IsFullyOpen = !closed;
        }
        else
        {
            IsFullyClosed = false;
            IsFullyOpen = false;
        }
    }
}
