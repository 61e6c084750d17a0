using System;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Ai;
using GarnoVik.Game.World;

namespace GarnoVik.Presentation.Rendering;

/// <summary>
/// A placement's displayed model and its live transform layers — the swinging flap of a wall
/// light, elevator platforms, doors, a sliding lift, moving platforms, stand-turret turns and
/// security-camera head turns. Registry picks (<see cref="VariantOf"/>) and the transform chain
/// are shared by the per-frame build, the shadow subsets and the test account, so all three
/// agree by construction.
/// </summary>
internal sealed class WorldPlacementTransforms
{
    /// <summary>The fraction of the step live transforms are read at.</summary>
    internal float FrameAlpha { get; set; } = 1f;

    internal DoorRegistry?      Doors          { get; set; }
    internal ElevatorRegistry?  Elevators      { get; set; }
    internal AlarmSpeakerRegistry? AlarmSpeakers { get; set; }
    internal DestructibleObjectRegistry?    Destructibles  { get; set; }
    internal SecurityCameraRegistry? SecurityCameras { get; set; }
    internal IPlacementSpin?    Spins          { get; set; }
    internal IPlacementMotion?  Motions        { get; set; }
    internal IPlacementDestruction? Destruction  { get; set; }
    internal IPlacementVariant? Variants       { get; set; }
    internal CutsceneRuntime?   Cutscenes      { get; set; }
    internal WorldInteractionRegistry? Interactions { get; set; }
    internal RotatingObjectRegistry? RotatingObjects { get; set; }

    /// <summary>Ease the handful of per-frame state machines between this step's value and the
    /// next — a frozen-clock freelook otherwise paces to each system's cadence. Only the freelook
    /// presentation loop turns this on.</summary>
    internal bool FrameSmooth { get; set; }

    /// The turned orientation of a stationary-gun placement — read from the AI stand gun's own
    /// turned orientation, so the displayed pose and the gun's aim share it; false for any other
    /// placement.
    private bool TryGetStandOrientation(WorldPlacement placement, out Matrix3f orientation)
    {
        GameTask? owner = placement.Owner;
        if (owner is not null
            && string.Equals(owner.Type.Name, "StationaryGun", StringComparison.Ordinal)
            && (Interactions?.TryGet(owner, out WorldInteraction interaction) ?? false)
            && interaction?.StationaryGun is { } gun)
        {
            orientation = gun.TurnedOrientation;
            return true;
        }
        orientation = default;
        return false;
    }

    /// <summary>The variant pick for a placement with a model-variant set, or -1 — the variant
    /// registry's choice, or failing that the alarm speaker's light variant. -1 when the
    /// placement has no variants or no valid choice is made; the displayed model and
    /// the subset/snap path share this one resolution.</summary>
    internal int VariantOf(WorldPlacement placement)
    {
        if (placement.Variants is not { } variants) return -1;
        // A registry pick counts only when it is zero or above. A negative or missing pick falls
        // to the alarm speaker's light variant.
        int? choice = Variants?.VariantOf(placement) is int picked && picked >= 0
            ? picked
            : AlarmSpeakers?.LightVariantOf(placement);
        // A pick out of range or aimed at an empty variant slot gives -1, so callers can index
        // Variants safely whenever the result is zero or above.
        return choice is int index && index >= 0 && index < variants.Count && variants[index] is not null
            ? index : -1;
    }

    /// <summary>The placement resolved to the model it draws this frame — the active
    /// <see cref="WorldPlacement.Variants">variant</see>, swapped for its
    /// <see cref="WorldPlacement.DestroyedReplacement">destroyed counterpart</see> once destroyed,
    /// with the live transforms applied on top. Recomputed per frame: destruction can land
    /// mid-level.</summary>
    internal WorldPlacement DisplayedPlacement(WorldPlacement placement)
    {
        // Variant first, then destruction: a destroyed sibling is the retail's real swapped
        // placement (`map05:MDL_m05BsABu2a` -> `MDL_dest_m05BsABu2a`), so the counterpart draws
        // regardless of which variant was set when it broke.
        WorldPlacement displayed = placement;
        int variant = VariantOf(placement);
        // The null-forgiving access holds because VariantOf returns zero or above only when
        // Variants is set.
        if (variant >= 0 && placement.Variants![variant] is { } variantBinding)
        {
            displayed = placement with
            {
                Instance = variantBinding.Instance,
                Pack = variantBinding.Pack,
                Model = variantBinding.Model,
            };
        }
        if (placement.DestroyedReplacement is { } replacement && UsesDestroyedReplacement(placement))
        {
            // This is built from the original placement, not from the variant, so the destroyed
            // counterpart replaces the variant's model entirely.
            displayed = placement with
            {
                Instance = replacement.Instance,
                Pack = replacement.Pack,
                Model = replacement.Model,
            };
        }
        return ApplyLiveTransforms(placement, displayed);
    }

    /// <summary>Layers one placement's live transforms over <paramref name="displayed"/>, which
    /// already carries the registry's model pick — the security camera turning its head,
    /// spins, moving platforms and a stand weapon's turn. Shared by <see cref="DisplayedPlacement(WorldPlacement)"/>
    /// and the per-frame build, the one path a live transform draws through.</summary>
    internal WorldPlacement ApplyLiveTransforms(WorldPlacement placement, WorldPlacement displayed)
    {
        // The layers overwrite one another in order: head turn, then spin, then motion, then stand
        // turn. The later layer wins whenever several apply to one placement.
        if (SecurityCameras?.TryGetHeadOrientation(placement, FrameAlpha, FrameSmooth, out Matrix3f headOrientation) == true)
        {
            displayed = displayed with { Orientation = headOrientation };
        }
        // Spin first, then motion.
        if (Spins?.TryGetOrientation(placement, FrameAlpha, out Matrix3f drawOrientation) == true)
        {
            displayed = displayed with { Orientation = drawOrientation };
        }
        if (Motions?.TryGetTransform(placement, FrameAlpha, out Vector3d motionPosition, out Matrix3f motionOrientation) == true)
        {
            // Motion replaces the position too, so a moving platform discards any head or spin
            // orientation set above.
            displayed = displayed with { Position = motionPosition, Orientation = motionOrientation };
        }
        // The stand-weapon turn sets the orientation last.
        if (TryGetStandOrientation(placement, out Matrix3f standOrientation))
            displayed = displayed with { Orientation = standOrientation };

        return displayed;
    }

    /// <summary>Whether a placement draws its <em>destroyed replacement</em> — the destroyed mesh
    /// shown when the alarm-speaker, destructible or destruction system says it is destroyed.</summary>
    internal bool UsesDestroyedReplacement(WorldPlacement placement) =>
        placement.DestroyedReplacement is not null
        && ((AlarmSpeakers?.IsDestroyed(placement.Owner) ?? false)
            || (Destructibles?.IsDestroyed(placement) ?? false)
            || (Destruction?.IsDestroyed(placement) ?? false));

    /// <summary>Resolve a placement's full draw transform once, from the same live sources the per-frame
    /// poses use: a door's position and orientation, a lift's position and orientation, a rotor's
    /// position (its mesh drawn from the hub each draw), a cutscene binder's pose, an alarm speaker's
    /// reflector tilt, a rotating object's pose, or an interaction's placed pose.</summary>
    internal void ResolveDrawTransform(WorldPlacement placement,
        out Vector3d drawPosition, out Matrix3f drawOrientation, out RotorDrawState rotorDraw, out bool hasRotorDraw)
    {
        drawPosition = placement.Position;
        drawOrientation = placement.Orientation;
        rotorDraw = default;
        hasRotorDraw = false;
        // Sources are tried in a fixed priority, and only the first that answers applies, apart
        // from the elevator rise added to a door. Reordering changes which system wins for
        // placements that several registries know.
        if (Doors?.TryGetDrawTransform(placement.Owner, FrameAlpha, FrameSmooth, out Vector3d doorPosition, out Matrix3f doorOrientation) == true)
        {
            drawPosition = doorPosition;
            drawOrientation = doorOrientation;
            // A door mounted on an elevator car (a lift gate) rides the car's displacement.
            if (Elevators?.TryGetDisplacement(placement.Owner, FrameAlpha, FrameSmooth, out Vector3d mountedRiseMetres) == true)
                drawPosition = drawPosition + mountedRiseMetres;
        }
        else if (Elevators?.TryGetDrawTransform(placement.Owner, placement.Position, placement.Orientation,
                FrameAlpha, FrameSmooth, out Vector3d liftDrawPosition, out Matrix3f liftOrientation) == true)
        {
            // The elevator receives the placed pose so it can offset from it and return an
            // absolute draw pose.
            drawPosition = liftDrawPosition;
            drawOrientation = liftOrientation;
        }
        else if (Cutscenes?.TryGetRotorDrawState(placement, out rotorDraw) == true)
        {
            // The rotor mesh draws from the hub each frame, so only its position is taken here.
            drawPosition = rotorDraw.Position;
            hasRotorDraw = true;
        }
        else if (Cutscenes?.TryGetPlacementDrawTransform(placement, out Vector3d binderPosition, out Matrix3f binderOrientation) == true)
        {
            // A binder-swung world placement's displayed pose. A placement without one draws its plain
            // transform.
            drawPosition = binderPosition;
            drawOrientation = binderOrientation;
        }
        else if (AlarmSpeakers?.TryGetReflectorOrientation(placement, FrameAlpha, out Matrix3f reflectorOrientation) == true)
        {
            // A damaged alarm speaker's reflector orientation.
            drawOrientation = reflectorOrientation;
        }
        else if (RotatingObjects?.TryGetDrawTransform(placement, FrameAlpha, FrameSmooth, out Vector3d rotatingPosition, out Matrix3f rotatingOrientation) == true)
        {
            // A rotating object's pose — position and orientation arrive together.
            drawPosition = rotatingPosition;
            drawOrientation = rotatingOrientation;
        }
        else if (Interactions?.TryGetPlacedPose(placement.Owner, out Vector3d tablePosition, out Matrix3f tableOrientation) == true)
        {
            // The placed pose arrives in placed units and is divided by 4096 to match the frame's
            // metres; 8192 becomes 2.0.
            drawPosition = tablePosition / 4096d;
            drawOrientation = tableOrientation;
        }
    }

    /// <summary>A placement's draw transform in metres/orientation on the current transform layers —
    /// the one chain <see cref="ResolveDrawTransform"/> walks over the displayed placement. Every
    /// registry here null-safes, so the test path runs the resolver the live ones do.</summary>
    internal bool TryGetDrawTransform(WorldPlacement placement, out Vector3d positionMetres, out Matrix3f orientation)
    {
        // This always returns true, because ResolveDrawTransform falls back to the placement's own
        // pose when no source answers.
        ArgumentNullException.ThrowIfNull(placement);
        ResolveDrawTransform(DisplayedPlacement(placement),
            out positionMetres, out orientation, out RotorDrawState _, out bool _);
        return true;
    }
}
