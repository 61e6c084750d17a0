/*
 * Immutable value describing one grenade detonation: its position, explosion type and blast
 * parameters.
 */
using GarnoVik.Core.Numerics;

namespace GarnoVik.Game.Weapons;

/// <summary>
/// Radius and falloff are in world units, the same units ExplosionDamage.Dose expects;
/// IsProximityMine is false unless passed.
/// </summary>
public readonly record struct GrenadeDetonation(
    Vector3d Position,
    GrenadeExplosionType Type,
    float DamageFactor,
    float RadiusUnits,
    float FalloffUnits,
    bool IsProximityMine = false);
