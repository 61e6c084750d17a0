using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Weapons;

/// <summary>
/// A shot's hit, keeping the live task and placement it struck rather than
/// reducing them to ids.
/// </summary>
public readonly record struct GunImpact(
    Vector3d Position,
    bool HitSomething,
    float RangeInUnits,
    GameTask? Owner = null,
    WorldPlacement? Placement = null,
    bool StruckHuman = false,
    WorldRayHit Wall = default,
    Vector3f Direction = default,
    bool Melee = false);
