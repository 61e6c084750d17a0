using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// Everything the presentation port needs to draw a partner as a person: where the feet are, which way
/// the body faces, the clip it is playing, the upper-body pose, and the small amount of arsenal context
/// (weapon type, shot counter, fired this tick).
/// </summary>
public readonly record struct PartnerBody(
    object Key,
    Vector3d Feet,
    float Facing,
    int Animation,
    bool Loops,
    PlayerBodyPose Pose,
    WeaponType? Weapon = null,
    int ShotSequence = 0,
    bool Fired = false,
    float? ClipTime = null,
    string? Name = null,
    bool Dead = false,
    float? Revive = null,
    string? Model = null,
    bool CarriesBomb = false)
{
    /// <summary>Builds the body state from the player it draws, optionally viewing a clip frozen partway.</summary>
    public static PartnerBody Of(object key, PlayerCamera player, float? clipTime = null)
    {
        // Throws ArgumentNullException for a null player before any property is read.
        ArgumentNullException.ThrowIfNull(player);
        // The clip snapshot is read only when a clip time is asked for; without one the body
        // follows live locomotion.
        PlayerBodyClip? clip = clipTime.HasValue ? player.BodyClip : null;
        // A frozen clip supplies feet, facing and animation, and always counts as looping; facing
        // otherwise is the body yaw negated. ClipTime stays null whenever no clip was found, even
        // if a time was passed.
        return new PartnerBody(
            key,
            clip?.Feet ?? player.Body.Position,
            clip?.Facing ?? -player.Body.Yaw,
            clip?.Animation ?? player.LocomotionAnimation,
            clip is not null || player.LocomotionAnimationLoops,
            new PlayerBodyPose(
                player.UpperBodyAnimation,
                player.UpperBodyAnimationLoops,
                player.UpperBodyBlendSeconds,
                player.UpperBodySequence,
                player.AimPitch),
            player.Weapons?.InHand?.Weapon,
            player.Weapons?.ShotSequence ?? 0,
            player.FiredThisTick,
            clip is null ? null : clipTime);
    }
}

/// <summary>The chest-and-up part of a body: the upper-body clip, its blend and the aim pitch.</summary>
public readonly record struct PlayerBodyPose(
    int UpperBodyAnimation,
    bool UpperBodyLoops,
    float UpperBodyBlendSeconds,
    int UpperBodySequence,
    float AimPitch);
