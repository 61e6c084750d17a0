using System;
using FentaTec.Game.Igi1.Player;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// Per-frame root/pose update while an interaction clip holds the player.
///
/// The first tick starts the clip; every tick after advances it, applies its root motion and
/// places the body. `Reset` clears the active state.
///
/// When the body is missing, or the player is on a mounted stationary gun, the placement is
/// skipped.
/// </summary>
public sealed class InteractionMotion
{
    public bool IsActive { get; private set; }

    public void Reset() => IsActive = false;

    public void Tick(
        PlayerCamera player,
        ILadderBody? body,
        System.Action<string, FentaTec.Core.Numerics.Vector3d>? dragSound = null,
        System.Action<ILadderBody, FentaTec.Core.Numerics.Vector3d>? clipSounds = null)
    {
        ArgumentNullException.ThrowIfNull(player);

        // The clip starts only on the first tick; later ticks only advance it. A negative
        // animation index starts no clip but still marks the motion active.
        if (!IsActive)
        {
            IsActive = true;
            if (player.InteractionAnimation >= 0 && body is not null)
            {
                body.StartInteractionClip(player.InteractionAnimation, player.InteractionAnimationLoops);
            }
        }

        if (player.IsMountedStationaryGun || body is null)
        {
            return;
        }

        if (player.IsOnLevelWire)
        {
            body.SetLadderPlaybackDirection(player.WireDragDirection);
            string? wireSound = player.TakeWireDragSound();
            if (wireSound is not null)
            {
                dragSound?.Invoke(wireSound, player.InteractionFeet);
            }
        }

        // Root motion is applied before the body is placed, so placement uses the feet and facing
        // of this frame.
        body.AdvanceLadderClip(player.InteractionFacing, out var position, out float? animationEvent, out bool finished);
        player.ApplyInteractionRootMotion(position, finished, animationEvent);
        clipSounds?.Invoke(body, player.InteractionFeet);
        body.PlaceClimbing(player.InteractionFeet, player.InteractionFacing);
    }
}
