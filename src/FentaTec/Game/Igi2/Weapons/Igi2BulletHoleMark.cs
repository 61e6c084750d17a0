using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// A bullet hole left on the object a shot struck: the object, the intersection on it, the hole's
/// texture and its size.
/// </summary>
public readonly record struct Igi2BulletHoleMark(
    IWorldCollider HitObject,
    WorldIntersection Intersection,
    string Texture,
    float Size);
