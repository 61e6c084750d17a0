/*
 * Drives the player's ladder traversal one frame at a time. PlayerCamera decides the phase and
 * step and takes the root motion, while ILadderBody plays the clip and supplies that motion. The
 * first Tick only enters: it starts the top or climb clip and places the body. Each later Tick
 * works in a fixed order. It hands over the animation event saved from the previous advance,
 * finishes a top transition whose clip ended, decides the next step, advances the clip and places
 * the body. The fields carry results from one tick to the next.
 */
using System;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// A per-frame controller for ladder climbing.
/// </summary>
public sealed class LadderClimb
{
    private bool _active;
    /// <summary>
    /// Stays false until some tick sees use released, so a use that was already held when the climb
    /// began cannot request a slide.
    /// </summary>
    private bool _slideArmed;
    /// <summary>
    /// Set from the finished flag of a top clip's advance and acted on at the start of the next
    /// tick, not the one that produced it.
    /// </summary>
    private bool _topEnded;
    /// <summary>
    /// Event from the latest clip advance, delivered to the player one tick later before any new
    /// decision is made.
    /// </summary>
    private float? _pendingEvent;

    public bool IsActive => _active;

    public void Reset()
    {
        _active = false;
        _slideArmed = false;
        _topEnded = false;
        _pendingEvent = null;
    }

    public void Tick(PlayerCamera player, ILadderBody? body,
                     bool up, bool down, bool use,
                     FentaTec.Game.World.IGroundHeightField? ground,
                     System.Action<PlayerCamera> rung)
    {
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(rung);

        // Entry tick: all carried state is cleared so nothing from an earlier climb leaks in, and
        // the tick returns before any step is decided.
        if (!_active)
        {
            _active = true;
            _slideArmed = false;
            _topEnded = false;
            _pendingEvent = null;
            if (player.LadderPhase == LadderTraversalPhase.GettingOnTop)
            {
                body?.StartLadderClip(PlayerCamera.LadderTopAnimation, loops: false);
                // Advances the top clip once with an Idle decision, so its first frame's root
                // motion and event are taken before the body is placed.
                Advance(player, body, LadderStepResult.Idle, ground);
            }
            else
            {
                StartClimbClip(player, body);
            }

            Place(player, body);
            return;
        }

        if (_pendingEvent is { } rungEvent)
        {
            _pendingEvent = null;
            // The rung callback runs only for an accepted event. In the Climbing phase this ends
            // the step and stops playback at direction 0 until another step is decided.
            if (player.AcceptLadderRungEvent(rungEvent))
            {
                rung(player);
                if (player.LadderPhase == LadderTraversalPhase.Climbing)
                {
                    player.CompleteLadderStep();
                    body?.SetLadderPlaybackDirection(0);
                }
            }
        }

        // When a top clip ended last tick, the transition is completed instead of deciding a step.
        // If that leaves the player climbing, the climb clip restarts from its entry frame.
        if (_topEnded && player.LadderPhase is LadderTraversalPhase.GettingOffTop or LadderTraversalPhase.GettingOnTop)
        {
            _topEnded = false;
            player.CompleteLadderTopTransition();
            if (player.LadderPhase == LadderTraversalPhase.Climbing)
            {
                StartClimbClip(player, body);
            }
            Place(player, body);
            return;
        }

        // Example: tick 2 has use held, so the slide is not armed and useRelease is false. Tick 3
        // has use up, which arms it. Tick 4 has use down, so useRelease is true.
        if (!use) _slideArmed = true;
        bool useRelease = use && _slideArmed;

        LadderStepResult decision = player.DecideLadderStep(up, down, useRelease);
        switch (decision)
        {
            case LadderStepResult.SteppingUp:
            case LadderStepResult.SteppingDown:
                body?.SetLadderPlaybackDirection(player.LadderDirection);
                break;
            case LadderStepResult.ReachedTop:
                body?.StartLadderClip(PlayerCamera.LadderTopAnimation, loops: false);
                break;
            case LadderStepResult.Sliding:
                body?.StartLadderClip(PlayerCamera.LadderSlideAnimation, loops: true);
                break;
        }

        Advance(player, body, decision, ground);
        Place(player, body);
    }

    /// <summary>
    /// Applies one frame of clip root motion by phase. With no ladder, no body or any other phase,
    /// the player does not move.
    /// </summary>
    private void Advance(PlayerCamera player, ILadderBody? body,
                         LadderStepResult decision,
                         FentaTec.Game.World.IGroundHeightField? ground)
    {
        if (!player.IsOnLadder || body is null)
        {
            return;
        }

        switch (player.LadderPhase)
        {
            default:
                return;
            case LadderTraversalPhase.Climbing:
                // Direction 0 means no step is under way, so the clip stays frozen and no event is
                // produced.
                if (player.LadderDirection == 0)
                {
                    return;
                }

                body.AdvanceLadderClip(player.LadderFacing, out var climbRoot, out float? climbEvent, out _);
                player.MoveLadder(climbRoot);
                _pendingEvent = climbEvent;
                return;

            case LadderTraversalPhase.GettingOnTop:
            case LadderTraversalPhase.GettingOffTop:
                body.AdvanceLadderClip(player.LadderFacing, out var topRoot, out float? topEvent, out bool topFinished);
                player.MoveLadder(topRoot);
                _pendingEvent = topEvent;
                _topEnded = topFinished;
                return;
            case LadderTraversalPhase.SlidingDown:
                body.AdvanceLadderClip(player.LadderFacing, out FentaTec.Core.Numerics.Vector3d slideRoot, out _, out _);
                // Slide motion goes through TickLadderSlide with the ground field. It is also told
                // whether this tick's decision is still Sliding.
                player.TickLadderSlide(slideRoot, ground, decision == LadderStepResult.Sliding);
                break;
        }
    }

    /// <summary>
    /// The body is only placed while the player is on the ladder, so a tick that leaves the ladder
    /// skips placement.
    /// </summary>
    private static void Place(PlayerCamera player, ILadderBody? body)
    {
        if (player.IsOnLadder)
        {
            body?.PlaceClimbing(player.LadderFeet, player.LadderFacing);
        }
    }

    /// <summary>
    /// Starts the looping climb clip and takes its first frame as the entry position, with
    /// playback held until a step is decided.
    /// </summary>
    private void StartClimbClip(PlayerCamera player, ILadderBody? body)
    {
        if (body is null)
        {
            return;
        }

        body.StartLadderClip(PlayerCamera.LadderClimbAnimation, loops: true);
        body.AdvanceLadderClip(player.LadderFacing, out FentaTec.Core.Numerics.Vector3d root, out float? animationEvent, out _);
        player.MoveLadderEntryFrame(root);
        // The entry frame's event is kept like any other, so it reaches AcceptLadderRungEvent on
        // the next tick.
        _pendingEvent = animationEvent;
        body.SetLadderPlaybackDirection(0);
    }
}
