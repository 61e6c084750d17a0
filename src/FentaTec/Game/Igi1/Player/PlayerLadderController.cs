using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Player;

/// <summary>Finds the ladder the player can grab and moves the body while it climbs, slides and leaves the ladder.</summary>
internal sealed class PlayerLadderController
{
    /// <summary>
    /// The prompt rides at most this far up a ladder from its bottom.
    /// </summary>
    private const double LadderGrabHeightUnits = 5120.0;
    private readonly PlayerBody _body;
    private IReadOnlyList<LadderPlacement> _ladders = [];
    private LadderPlacement? _nearLadder;
    private double _nearLadderAngle = double.MaxValue;
    private bool _nearLadderAtTop;
    private int _nearLadderIndex = -1;
    private readonly HumanLadderClimb _climb = new();
    private bool _slideLanded;

    /// <summary>Creates a controller that moves the given body.</summary>
    internal PlayerLadderController(PlayerBody body) => _body = body;

    /// <summary>The nearest ladder within reach, found by <see cref="UpdateNear"/>.</summary>
    internal LadderPlacement? Near => _nearLadder;

    /// <summary>The offered ladder's angular distance from the eye's forward ray.</summary>
    internal double NearAngle => _nearLadderAngle;

    /// <summary>True while the body is hanging on a ladder.</summary>
    internal bool IsOnLadder => _climb.IsOnLadder;

    /// <summary>The body's current facing on the ladder.</summary>
    internal float Facing => _climb.Facing;

    /// <summary>The climb animation, of state 37.</summary>
    internal static int ClimbAnimation => HumanLocomotionStates.For(37).AnimationId;

    /// <summary>The slide animation, of state 40.</summary>
    internal static int SlideAnimation => HumanLocomotionStates.For(40).AnimationId;

    /// <summary>The top transition animation, of state 38.</summary>
    internal static int TopAnimation => HumanLocomotionStates.For(38).AnimationId;

    /// <summary>The climbing traversal phase.</summary>
    internal LadderTraversalPhase Phase => _climb.Phase;

    /// <summary>The climbing direction.</summary>
    internal int Direction => _climb.Direction;

    /// <summary>True when the drawer should show the ladder use prompt.</summary>
    internal bool ShowAction => _nearLadder is not null && !_climb.IsOnLadder;

    /// <summary>Sets the placements the controller searches for a nearby ladder.</summary>
    internal void Use(IReadOnlyList<LadderPlacement> ladders) => _ladders = ladders;

    /// <summary>Forgets the ladder the last search selected, when an interaction won the same use press.</summary>
    internal void ForgetNear() => _nearLadder = null;

    /// <summary>The ladder use prompt, or null when no ladder is offered this tick.</summary>
    internal InteractionPromptTarget? Prompt()
    {
        return ShowAction && _nearLadder is { } ladder
            ? DescribeLadder(ladder, _nearLadderAtTop, _nearLadderIndex)
            : null;
    }

    /// <summary>Recomputes which ladder, if any, the eye can grab, keeping the one closest to the view.</summary>
    internal void UpdateNear()
    {
        _nearLadder = null;
        _nearLadderAtTop = false;
        _nearLadderAngle = double.MaxValue;
        _nearLadderIndex = -1;
        double best = double.MaxValue;
        for (int index = 0; index < _ladders.Count; index++)
        {
            LadderPlacement ladder = _ladders[index];
            // CanActivate's distance is also kept as the angle compared against interactions, so
            // both use the same measure.
            if (ladder.CanActivate(_body.Eye, _body.Yaw, out bool atTop, out double distance) && distance < best)
            {
                best = distance;
                _nearLadder = ladder;
                _nearLadderAtTop = atTop;
                _nearLadderAngle = distance;
                _nearLadderIndex = index;
            }
        }
    }

    /// <summary>Mounts the ladder the last search found (requires one), turning the body to the ladder's facing and placing it where the climb starts.</summary>
    internal void Mount()
    {
        _slideLanded = false;
        // Requires a ladder found by the last UpdateNear; the caller checks Near first.
        LadderPlacement ladder = _nearLadder!;
        _body.BeginLadderTraversal();
        _climb.Mount(ladder, _nearLadderAtTop);
        _body.Yaw = ladder.PlayerYaw;
        _body.Position = _climb.Position;
        // The near ladder is cleared so no prompt shows while climbing.
        _nearLadder = null;
        _nearLadderIndex = -1;
    }

    /// <summary>Lets the climb decide its next step from the inputs and moves the body to it, leaving the ladder on a dismount.</summary>
    internal LadderStepResult DecideStep(bool up, bool down, bool slide)
    {
        LadderStepResult result = _climb.Decide(up, down, slide);
        if (result == LadderStepResult.Dismounted)
        {
            // On a dismount the climb position is not copied to the body; LeaveLadder places it
            // below instead.
            LeaveLadder();
            return result;
        }
        _body.Position = _climb.Position;
        return result;
    }

    /// <summary>Moves the climb by one playing clip's root motion.</summary>
    internal void Move(Vector3d rootDelta)
    {
        _climb.Move(rootDelta);
        _body.Position = _climb.Position;
    }

    internal void MoveEntryFrame(Vector3d rootDelta)
    {
        _climb.MoveEntryFrame(rootDelta);
        _body.Position = _climb.Position;
    }

    /// <summary>Commits the current climb step.</summary>
    internal void CompleteStep()
    {
        _climb.CompleteStep();
        _body.Position = _climb.Position;
    }

    internal bool AcceptRungEvent(float time) => _climb.AcceptRungEvent(time);

    /// <summary>Reports a ladder-step noise and takes the climb's next step sound.</summary>
    internal string? TakeStep(System.Action<AiEvent>? noise)
    {
        noise?.Invoke(AiEvent.Ladder);
        return _climb.NextStepSound();
    }

    /// <summary>Commits a top transition; getting off at the top leaves the ladder.</summary>
    internal void CompleteTopTransition()
    {
        LadderTraversalPhase beforeCompletion = _climb.Phase;
        bool completed = _climb.CompleteTopTransition();
        // When the transition does not complete, the body is left where it is.
        if (!completed)
        {
            return;
        }
        _body.Position = _climb.Position;
        // The phase is read before completion, because completing changes it.
        if (beforeCompletion == LadderTraversalPhase.GettingOffTop)
        {
            LeaveLadder();
        }
    }

    /// <summary>Shifts the body, and the climb while on a ladder, by the given amount.</summary>
    internal void Shift(Vector3d delta)
    {
        _body.Position += delta;
        if (_climb.IsOnLadder)
        {
            _climb.Shift(delta);
        }
    }

    /// <summary>Unmounts the ladder in place.</summary>
    internal void Release()
    {
        if (!_climb.IsOnLadder)
        {
            return;
        }
        _climb.Release();
        _body.EndLadderTraversal();
    }

    /// <summary>
    /// Leaves ladder traversal, placing the body's feet below the climb position.
    /// </summary>
    private void LeaveLadder()
    {
        Vector3d position = _climb.Position;
        // The climb position sits 3877.2 units above the feet, so the body drops by that much to
        // stand.
        _body.Position = new Vector3d(position.X, position.Y, position.Z - 3877.2);
        _body.EndLadderTraversal();
    }

    /// <summary>Drives the slide down the ladder, then hands the body back to standing once it has landed. Returns true on that handoff tick.</summary>
    internal bool TickSlide(Vector3d rootDelta, IGroundHeightField terrain, bool entering)
    {
        if (_climb.Phase != LadderTraversalPhase.SlidingDown)
        {
            return false;
        }
        Vector3d restoredPosition = _climb.Position;
        Vector3d fallbackPosition = new(restoredPosition.X, restoredPosition.Y, restoredPosition.Z - 3877.2);
        // Landing is applied one tick after it is detected, and never on the entry tick.
        if (!entering && _slideLanded)
        {
            _slideLanded = false;
            _body.Position = fallbackPosition;
            _climb.CompleteSlide();
            _body.EndLadderTraversal();
            return true;
        }
        // The slide is simulated from foot height and the result raised back by 3877.2 to the
        // climb position.
        _body.Position = fallbackPosition;
        // Fall detection is off on the entry tick so the slide's first frame cannot end it.
        _slideLanded = _body.TickLadderSlide(terrain, rootDelta) && !entering;
        Vector3d landing = _body.Position;
        _climb.UpdateSlidePosition(new Vector3d(landing.X, landing.Y, landing.Z + 3877.2));
        _body.Position = _climb.Position;
        return false;
    }

    /// <summary>Describes one ladder's use prompt and the point the drawer marks.</summary>
    private static InteractionPromptTarget DescribeLadder(LadderPlacement ladder, bool atTop, int index)
    {
        return new InteractionPromptTarget(
            -(index + 1),
            InteractionActivateType.Ladder,
            "a_ladder.spr",
            LadderMarker(ladder, atTop),
            0,
            false,
            false,
            null);
    }

    /// <summary>The prompt's world position for one ladder: its top when grabbed there, otherwise a point up to 5120 units up the ladder from its bottom (the bottom itself when the ladder has no length).</summary>
    private static Vector3d LadderMarker(LadderPlacement ladder, bool atTop)
    {
        if (atTop)
        {
            return ladder.Top;
        }
        Vector3d axis = ladder.Top - ladder.Bottom;
        double length = axis.Length;
        return length <= 0.0
            ? ladder.Bottom
            : ladder.Bottom + axis / length * Math.Min(length, LadderGrabHeightUnits);
    }
}
