using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// What a shot meets: the material effect of the surface struck, the intersection, the direction of travel there,
/// the penetration left, and whether the shot gets through.
/// </summary>
public sealed record Igi2GunShotHitRecord(Igi2MaterialEffect Effect, WorldIntersection Intersection,
    Vector3f Direction, float Penetration, bool Continues);
