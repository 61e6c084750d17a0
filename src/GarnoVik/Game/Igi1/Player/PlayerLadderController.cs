/*
 * Tracks the ladder the player could mount and, once it is mounted, mirrors a HumanLadderClimb
 * onto the player body. UpdateNear must run before Prompt, ShowAction or Mount read the chosen
 * ladder. Mount hands the ladder to the climb, and each later step, move or transition copies the
 * climb's position back onto the body. Leaving by dismounting, getting off the top or landing from
 * a slide ends the body's ladder traversal.
 */
using System;
using System.Collections.Generic;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Ai;
using GarnoVik.Game.World;
using GarnoVik.Game.Player;

namespace GarnoVik.Game.Igi1.Player;

/// <summary>
/// The player's ladder state: picks the nearest usable ladder, mounts it,
/// and keeps the body in step with the shared <see cref="HumanLadderClimb"/>
/// while climbing, topping out, sliding down and leaving.
/// </summary>
internal sealed class PlayerLadderController
{
    private const double LadderGrabHeightUnits = 5120d;

    private readonly PlayerBody _body;
    private LadderPlacement? _nearLadder;
    private bool _nearLadderAtTop;
    private readonly HumanLadderClimb _climb = new();
    /// <summary>
    /// Empty until Use supplies the level's ladders, so UpdateNear finds nothing before then.
    /// </summary>
    private IReadOnlyList<LadderPlacement> _ladders = Array.Empty<LadderPlacement>();
    /// <summary>
    /// MaxValue and -1 mean no ladder is near.
    /// </summary>
    private double _nearLadderAngle = double.MaxValue;
    private int _nearLadderIndex = -1;

    internal PlayerLadderController(PlayerBody body)
    {
        _body = body;
    }

    internal LadderPlacement? Near => _nearLadder;
    internal double NearAngle => _nearLadderAngle;
    internal bool IsOnLadder => _climb.IsOnLadder;
    internal float Facing => _climb.Facing;
    internal LadderTraversalPhase Phase => _climb.Phase;
    internal int Direction => _climb.Direction;

    internal static int ClimbAnimation => HumanLocomotionStates.For(37).AnimationId;
    internal static int SlideAnimation => HumanLocomotionStates.For(40).AnimationId;
    internal static int TopAnimation => HumanLocomotionStates.For(38).AnimationId;

    internal bool ShowAction => _nearLadder is not null && !_climb.IsOnLadder;

    internal void Use(IReadOnlyList<LadderPlacement> ladders)
    {
        _ladders = ladders;
    }

    internal void ForgetNear()
    {
        _nearLadder = null;
    }

    internal InteractionPromptTarget? Prompt()
        => ShowAction && _nearLadder is { } ladder
            ? DescribeLadder(ladder, _nearLadderAtTop, _nearLadderIndex)
            : null;

    internal void UpdateNear()
    {
        // Resets first, then keeps the smallest angle; the strict comparison lets the earlier
        // index win ties.
        _nearLadder = null;
        _nearLadderAtTop = false;
        _nearLadderAngle = double.MaxValue;
        _nearLadderIndex = -1;
        var bestAngle = double.MaxValue;
        for (var i = 0; i < _ladders.Count; i++)
        {
            var ladder = _ladders[i];
            if (ladder.CanActivate(_body.Eye, _body.Yaw, out var atTop, out var angle) && angle < bestAngle)
            {
                bestAngle = angle;
                _nearLadder = ladder;
                _nearLadderAtTop = atTop;
                _nearLadderAngle = angle;
                _nearLadderIndex = i;
            }
        }
    }

    internal void Mount()
    {
        // Requires UpdateNear to have found a ladder. Clearing it afterwards hides the action
        // while climbing.
        var ladder = _nearLadder!;
        _body.BeginLadderTraversal();
        _climb.Mount(ladder, _nearLadderAtTop);
        _body.Yaw = ladder.PlayerYaw;
        _body.Position = _climb.Position;
        _nearLadder = null;
        _nearLadderIndex = -1;
    }

    internal LadderStepResult DecideStep(bool up, bool down, bool slide)
    {
        var result = _climb.Decide(up, down, slide);
        // On dismount LeaveLadder places the body; otherwise the climb's position is copied over.
        if (result == LadderStepResult.Dismounted)
        {
            LeaveLadder();
            return result;
        }
        _body.Position = _climb.Position;
        return result;
    }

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

    internal void CompleteStep()
    {
        _climb.CompleteStep();
        _body.Position = _climb.Position;
    }

    internal bool AcceptRungEvent(float time) => _climb.AcceptRungEvent(time);

    internal string TakeStep(Action<AiEvent>? noise)
    {
        noise?.Invoke(AiEvent.LadderStep);
        return _climb.NextStepSound();
    }

    internal void CompleteTopTransition()
    {
        // Read before the call, because completing the transition can change the phase.
        var phase = _climb.Phase;
        if (!_climb.CompleteTopTransition())
            return;
        _body.Position = _climb.Position;
        if (phase == LadderTraversalPhase.GettingOffTop)
            LeaveLadder();
    }

    private void LeaveLadder()
    {
        var position = _climb.Position;
        // The body is set 3877.2 units below the climb's position before traversal ends.
        _body.Position = new Vector3d(position.X, position.Y, position.Z - 3877.2);
        _body.EndLadderTraversal();
    }

    internal bool TickSlide(Vector3d rootDelta, IGroundHeightField terrain)
    {
        if (_climb.Phase != LadderTraversalPhase.SlidingDown)
            return false;
        var landed = _body.TickLadderSlide(terrain, rootDelta);
        // The body drives the slide here, and its position is copied back into the climb.
        _climb.UpdateSlidePosition(_body.Position);
        if (!landed)
            return false;
        _climb.CompleteSlide();
        _body.EndLadderTraversal();
        return true;
    }

    private static InteractionPromptTarget DescribeLadder(LadderPlacement ladder, bool atTop, int index)
        => new(-(index + 1), InteractionActivateType.Ladder, "a_ladder.spr", LadderMarker(ladder, atTop),
            0, false, false, null);

    private static Vector3d LadderMarker(LadderPlacement ladder, bool atTop)
    {
        if (atTop)
            return ladder.Top;
        var span = ladder.Top - ladder.Bottom;
        var length = span.Length;
        // For a bottom approach the marker sits up to 5120 units above Bottom, so a 3000-long
        // ladder marks Top and an 8000-long one marks 5120 up. A zero-length ladder marks Bottom,
        // which avoids dividing by zero.
        return length <= 0d
            ? ladder.Bottom
            : ladder.Bottom + span / length * Math.Min(length, LadderGrabHeightUnits);
    }
}
