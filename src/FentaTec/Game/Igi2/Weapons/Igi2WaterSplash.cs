using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// A splash where a shot dips through water: the intersection with the surface, the penetration
/// the bullet still had there and the surface's gun-shot effect.
/// </summary>
public readonly record struct Igi2WaterSplash(
    WorldIntersection Intersection,
    float Penetration,
    Igi2GunShotEffectParameters Parameters);
