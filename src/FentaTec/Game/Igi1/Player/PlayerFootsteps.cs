using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// The player's own feet: the footfall and landing sounds chosen from the material under the body, taken from
/// the scene's solids where a ray hits one, and otherwise from the terrain's material.
/// </summary>
internal sealed class PlayerFootsteps
{
    private readonly PlayerBody _body;
    /// <summary>
    /// Advanced by FootstepSounds.Next each step, so consecutive footfalls cycle through the
    /// material's variants.
    /// </summary>
    private int _footCursor;

    internal PlayerFootsteps(PlayerBody body) => _body = body;

    /// <summary>The scene's solids, used only to judge a footfall's material.</summary>
    internal ObjectCollisionIndex? Walls { get; set; }

    /// <summary>The material registry, used to decide each footfall's sound.</summary>
    internal GameMaterialRegistry? Materials { get; set; }

    /// <summary>The terrain material's index, used when no solid gives an answer.</summary>
    internal int? TerrainGameMaterialIndex { get; set; }

    /// <summary>The footfall this gait step calls for, if the step is due, the body is on the ground, and a ground material is known.</summary>
    internal Footstep? TakeFootstep(HumanLocomotionAnimator? animator)
    {
        // The cheaper checks come before CrossedEvent; the event check stays last so it is only
        // consulted for a grounded body with materials.
        if (animator is null || Materials is null || !_body.IsGrounded || !animator.CrossedEvent(FootstepSounds.EventId))
        {
            return null;
        }

        if (!TryGetGroundMaterial(out var material, out var where))
        {
            return null;
        }

        var sound = FootstepSounds.Next(material, ref _footCursor, out var variants);
        // A material with no footstep sound gives no footfall at all, rather than a silent one.
        if (sound.Length == 0)
        {
            return null;
        }

        var crouched = _body.IsCrouched;
        // A crouched step has a hearing radius of zero, so it is played quieter and nothing hears
        // it.
        return new Footstep(sound, where, crouched ? 0 : FootstepSounds.HearingRadiusInUnits(material), variants, crouched ? FootstepSounds.CrouchedVolumeScale : 1f);
    }

    /// <summary>The landing's sound for the ground's material, and where it is heard.</summary>
    internal (string Sound, Vector3d Where)? TakeLandingSound()
    {
        if (!TryGetGroundMaterial(out var material, out var where))
        {
            return null;
        }

        var sound = FootstepSounds.LandSound(material);
        return sound.Length == 0 ? null : (sound, where);
    }

    /// <summary>What the footfall was heard off, and where.</summary>
    private bool TryGetGroundMaterial(out GameMaterial material, out Vector3d where)
    {
        var (from, below) = FootstepSounds.Probe(_body.Position);
        where = _body.Position;
        if (Materials is not { } materials)
        {
            material = null!;
            return false;
        }

        // A solid's material is used only if it names a walk sound; otherwise the terrain is tried
        // instead.
        if (Walls?.Caster() is { } cast
            && cast(from, below, out var hit)
            && materials.TryGet(hit.Material, out var atHit)
            && FootstepSounds.NamesAWalk(atHit))
        {
            material = atHit;
            where = hit.Position;
            return true;
        }

        // After that comes the terrain's own material, then the generic surface category by name
        // as the last fallback.
        if (TerrainGameMaterialIndex is { } index && materials.TryGet(index, out material))
        {
            return true;
        }

        return materials.TryGetByName(FootstepSounds.TerrainMaterialName, out material);
    }
}
