/*
 * Holds a delegate that tests the path between two unit positions and returns whether it is
 * blocked and where.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

public static class WorldWalls
{
    public delegate bool Blocked(Vector3d fromUnits, Vector3d toUnits, out Vector3d hitUnits);
}
