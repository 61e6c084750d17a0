/*
 * Answers state queries about world placements and supplies their orientations and full draw
 * transforms at a fractional tick, optionally smoothed, each reporting success through its bool
 * result.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

public interface IPlacementObjects
{
    bool Claims(WorldPlacement placement);
    bool IsTaken(WorldPlacement placement);
    bool IsBroken(WorldPlacement placement);
    bool IsLightGone(WorldPlacement placement);
    bool WearsDestroyedModel(WorldPlacement placement);
    int LightVariantOf(WorldPlacement placement);

    bool TryGetSwivelOrientation(
        WorldPlacement placement,
        float tickFraction,
        bool smooth,
        out Matrix3f orientation);

    bool TryGetStandOrientation(WorldPlacement placement, out Matrix3f orientation);

    /// <summary>
    /// Returns position, orientation and rotor state together; hasRotor tells whether the rotor
    /// output applies to this placement.
    /// </summary>
    bool TryGetDrawTransform(
        WorldPlacement placement,
        float tickFraction,
        bool smooth,
        out Vector3d position,
        out Matrix3f orientation,
        out RotorDrawState rotor,
        out bool hasRotor);
}
