/*
 * Advance moves the spin state on; TryGetOrientation reads a placement's orientation at a
 * fractional tick.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

public interface IPlacementSpin
{
    void Advance();
    bool TryGetOrientation(
        WorldPlacement placement,
        float tickFraction,
        out Matrix3f orientation);
}
