/*
 * Supplies a placement's position in metres and its orientation at a fractional tick, with success
 * reported by the bool result.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

public interface IPlacementMotion
{
    bool TryGetTransform(
        WorldPlacement placement,
        float tickFraction,
        out Vector3d positionMetres,
        out Matrix3f orientation);
}
