using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// The ladder state machine: mount at the bottom or the top, step a rung at a time, get off
/// at the top or the bottom, or slide back down. Rung-trigger events arrive sticky, so each
/// is accepted once.
/// </summary>
public sealed class HumanLadderClimb
{
    /// <summary>
    /// A sentinel that no real event time is expected to equal, so the first rung event after a
    /// reset is always accepted.
    /// </summary>
    private const float UnlatchedRungEventTime = -1f;

    public const string SlideSoundName = "wire_slide_1";

    private Vector3d _position;
    private int _topStep;
    private int _step;
    private int _direction;
    private int _stepSoundCursor;
    /// <summary>
    /// Starts unlatched so the very first rung event is taken.
    /// </summary>
    private float _lastRungEventTime = UnlatchedRungEventTime;

    /// <summary>The order the four ladder step sounds play in.</summary>
    public static ReadOnlySpan<int> StepSoundCycle => new int[] { 0, 1, 2, 3, 1, 2, 1, 2, 3, 2, 1, 0 };

    public LadderTraversalPhase Phase { get; private set; }
    public bool IsOnLadder => Phase != LadderTraversalPhase.Inactive;

    /// <summary>
    /// The ladder's facing, radians.
    /// </summary>
    public float Facing { get; private set; }

    /// <summary>
    /// True while climbing and between steps.
    /// </summary>
    public bool AtBoundary => Phase == LadderTraversalPhase.Climbing && _direction == 0;
    public int Direction => _direction;
    public int Step => _step;
    public Vector3d Position => _position;

    /// <summary>
    /// A top mount goes through GettingOnTop before climbing; a bottom mount is climbing straight
    /// away on step 0.
    /// </summary>
    public void Mount(LadderPlacement ladder, bool atTop)
    {
        ArgumentNullException.ThrowIfNull(ladder);
        _topStep = ladder.ClimbLine.TopStep;
        Facing = ladder.Facing;
        _position = atTop ? ladder.TopMount : ladder.BottomMount;
        _step = atTop ? _topStep : 0;
        _direction = 0;
        Phase = atTop ? LadderTraversalPhase.GettingOnTop : LadderTraversalPhase.Climbing;
        // A bottom mount starts climbing at once, so the rung guard starts fresh here.
        if (!atTop) _lastRungEventTime = UnlatchedRungEventTime;
    }

    /// <summary>
    /// True once for each rung-trigger event time; a repeat of the last accepted time is
    /// refused.
    /// </summary>
    public bool AcceptRungEvent(float time)
    {
        // Exact float equality is intended: a sticky event repeats the same time value, and any
        // other time counts as a new event.
        if (time == _lastRungEventTime) return false;
        _lastRungEventTime = time;
        return true;
    }

    /// <summary>
    /// Only acts while climbing. Up and down are read only between steps; slide is honoured
    /// mid-step too and overrides a step begun in the same call.
    /// </summary>
    public LadderStepResult Decide(bool up, bool down, bool slide)
    {
        if (Phase != LadderTraversalPhase.Climbing) return LadderStepResult.Idle;
        LadderStepResult result = LadderStepResult.Idle;
        if (_direction == 0)
        {
            if (up)
            {
                // Up on the top step starts the get-off-top transition instead of a step.
                if (_step == _topStep)
                {
                    Phase = LadderTraversalPhase.GettingOffTop;
                    return LadderStepResult.ReachedTop;
                }
                _direction = 1;
                result = LadderStepResult.SteppingUp;
            }
            // If up and down arrive together, down is checked second and wins, unless up already
            // left at the top.
            if (down)
            {
                // Stepping down from the bottom rung leaves the ladder on the spot.
                if (_step == 0)
                {
                    Phase = LadderTraversalPhase.Inactive;
                    return LadderStepResult.Dismounted;
                }
                _direction = -1;
                result = LadderStepResult.SteppingDown;
            }
        }
        // Slide is checked last, so it beats a step chosen in this same call.
        if (slide)
        {
            _direction = 0;
            Phase = LadderTraversalPhase.SlidingDown;
            return LadderStepResult.Sliding;
        }
        return result;
    }

    public void Move(Vector3d delta)
    {
        // Mid-step, and during the get-on-top and get-off-top transitions.
        bool ladderMotion = Phase == LadderTraversalPhase.Climbing && _direction != 0
            || Phase == LadderTraversalPhase.GettingOnTop || Phase == LadderTraversalPhase.GettingOffTop;
        if (ladderMotion) Apply(delta);
    }

    /// <summary>
    /// Unlike Move, this moves the position whatever the phase.
    /// </summary>
    public void Shift(Vector3d delta) => _position += delta;

    public void MoveEntryFrame(Vector3d delta)
    {
        // Applies during any climbing frame, including between steps, unlike Move.
        if (Phase == LadderTraversalPhase.Climbing) Apply(delta);
    }

    private void Apply(Vector3d delta) => _position += delta;

    /// <summary>
    /// Commits the pending step to the rung count; returns false when no step is in progress.
    /// </summary>
    public bool CompleteStep()
    {
        if (Phase != LadderTraversalPhase.Climbing || _direction == 0) return false;
        _step += _direction;
        _direction = 0;
        return true;
    }

    public bool CompleteTopTransition()
    {
        if (Phase == LadderTraversalPhase.GettingOnTop)
        {
            Phase = LadderTraversalPhase.Climbing;
            _direction = 0;
            // Getting on at the top ends in climbing, so the rung guard is reset here, matching a
            // bottom mount.
            _lastRungEventTime = UnlatchedRungEventTime;
            return true;
        }
        if (Phase == LadderTraversalPhase.GettingOffTop)
        {
            Phase = LadderTraversalPhase.Inactive;
            _direction = 0;
            return true;
        }
        return false;
    }

    public string NextStepSound()
    {
        int cycle = StepSoundCycle[_stepSoundCursor];
        _stepSoundCursor = (_stepSoundCursor + 1) % StepSoundCycle.Length;
        // Cycle entries are 0..3, so the names run walk_ladder_1 to walk_ladder_4.
        return $"walk_ladder_{cycle + 1}";
    }

    public void UpdateSlidePosition(Vector3d position)
    {
        if (Phase == LadderTraversalPhase.SlidingDown) _position = position;
    }

    public bool CompleteSlide()
    {
        if (Phase != LadderTraversalPhase.SlidingDown) return false;
        Phase = LadderTraversalPhase.Inactive;
        return true;
    }

    /// <summary>
    /// Leaves the ladder at once, without the slide.
    /// </summary>
    public void Release() => Phase = LadderTraversalPhase.Inactive;
}
