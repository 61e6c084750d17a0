/*
 * Answers the per-placement questions the world asks when drawing: whether a mission system claims
 * a placement, whether it is taken, broken or dark, and how a claimed one is posed. Each query
 * null-checks the placement and then asks one or more of the mission's subsystems. A subsystem
 * that is null counts as "no", because every null-conditional result is compared with true or
 * coalesced. Some subsystems are keyed by the placement's Owner and others by the placement
 * itself. The draw transform tries its sources in a fixed priority order, and the first that
 * answers wins.
 */
using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>Placement awareness: which placements a mission system claims, which are taken, broken or dark, and how claimed ones are posed when drawn.</summary>
public sealed class Igi1PlacementObjects : IPlacementObjects
{
    /// <summary>
    /// Holds no state of its own; every subsystem is read through this reference on each call.
    /// </summary>
    private readonly MissionWorld _mission;

    public Igi1PlacementObjects(MissionWorld mission) => _mission = mission ?? throw new ArgumentNullException(nameof(mission));

    public bool Claims(WorldPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        var owner = placement.Owner;
        // The checks short-circuit left to right, so the first system that claims the placement
        // ends the check.
        return _mission.Doors?.Claims(owner) == true || _mission.Elevators?.Claims(owner) == true ||
               _mission.Cutscenes?.Claims(placement) == true || _mission.AlarmSpeakers?.ClaimsReflector(placement) == true ||
               _mission.RotatingObjects?.Claims(placement) == true || _mission.Interactions?.ClaimsPlaced(owner) == true;
    }

    public bool IsTaken(WorldPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        return _mission.GenericPickups?.IsCollected(placement.Owner) == true;
    }

    public bool IsBroken(WorldPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        return _mission.Destructibles?.IsDestroyed(placement) == true;
    }

    public bool IsLightGone(WorldPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        return _mission.AlarmSpeakers?.IsLightGone(placement.Owner) == true;
    }

    public bool WearsDestroyedModel(WorldPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // Unlike IsBroken, this also counts destroyed alarm speakers, so a speaker can show its
        // destroyed model without being a destructible.
        return _mission.AlarmSpeakers?.IsDestroyed(placement.Owner) == true || _mission.Destructibles?.IsDestroyed(placement) == true;
    }

    public int LightVariantOf(WorldPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // Returns -1 when the mission has no alarm speaker system.
        return _mission.AlarmSpeakers?.LightVariantOf(placement) ?? -1;
    }

    public bool TryGetSwivelOrientation(WorldPlacement placement, float tickFraction, bool smooth, out FentaTec.Core.Numerics.Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // The out value must be set here because the null-conditional call may never run.
        orientation = default;
        return _mission.SecurityCameras?.TryGetHeadOrientation(placement, tickFraction, smooth, out orientation) == true;
    }

    public bool TryGetStandOrientation(WorldPlacement placement, out FentaTec.Core.Numerics.Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(placement);
        var owner = placement.Owner;
        // The owner's type name must match "StationaryGun" exactly and ordinally, and its
        // interaction must carry a gun; otherwise the result is false with a default orientation.
        if (owner is not null && string.Equals(owner.Type.Name, "StationaryGun", StringComparison.Ordinal) &&
            _mission.Interactions?.TryGet(owner, out var interaction) == true &&
            interaction?.StationaryGun is { } gun)
        {
            orientation = gun.TurnedOrientation;
            return true;
        }

        orientation = default;
        return false;
    }

    public bool TryGetDrawTransform(WorldPlacement placement, float tickFraction, bool smooth, out Vector3d position, out Matrix3f orientation,
        out RotorDrawState rotor, out bool hasRotor)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // Starts from the placement's static pose, so a false result still leaves usable out
        // values.
        position = placement.Position;
        orientation = placement.Orientation;
        rotor = default;
        hasRotor = false;
        // Doors are checked first. A door that an elevator also moves gets the elevator's
        // displacement added to the door's position.
        if (_mission.Doors?.TryGetDrawTransform(placement.Owner, tickFraction, smooth, out var pos, out var rot) == true)
        {
            position = pos;
            orientation = rot;
            if (_mission.Elevators?.TryGetDisplacement(placement.Owner, tickFraction, smooth, out var dip) == true)
                position = position + dip;
            return true;
        }

        // The elevator is given the static pose and returns the lifted one.
        if (_mission.Elevators?.TryGetDrawTransform(placement.Owner, placement.Position, placement.Orientation, tickFraction, smooth, out var lift, out var elevRot) == true)
        {
            position = lift;
            orientation = elevRot;
            return true;
        }

        // Only the position is taken from the rotor state; hasRotor tells the caller to use the
        // rotor for the rest.
        if (_mission.Cutscenes?.TryGetRotorDrawState(placement, out rotor) == true)
        {
            position = rotor.Position;
            hasRotor = true;
            return true;
        }

        if (_mission.Cutscenes?.TryGetPlacementDrawTransform(placement, out var animated, out var animatedRot) == true)
        {
            position = animated;
            orientation = animatedRot;
            return true;
        }

        // A reflector only turns, so the position stays at the placement's own.
        if (_mission.AlarmSpeakers?.TryGetReflectorOrientation(placement, tickFraction, out var angled) == true)
        {
            orientation = angled;
            return true;
        }

        if (_mission.RotatingObjects?.TryGetDrawTransform(placement, tickFraction, smooth, out var ribcage, out var pose) == true)
        {
            position = ribcage;
            orientation = pose;
            return true;
        }

        if (_mission.Interactions?.TryGetPlacedPose(placement.Owner, out var posed, out var posedRot) == true)
        {
            // The interaction pose is divided by 4096; for example, a component of 8192 becomes
            // 2.0.
            position = posed / 4096.0;
            orientation = posedRot;
            return true;
        }

        return false;
    }
}
