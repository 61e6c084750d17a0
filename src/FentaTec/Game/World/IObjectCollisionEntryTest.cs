/*
 * Tests one collision entry against a ray given by origin and direction, reading and updating
 * nearest by reference.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

internal interface IObjectCollisionEntryTest
{
    bool Test(
        ObjectCollisionEntry entry,
        in Vector3d origin,
        in Vector3d direction,
        ref double nearest);
}
