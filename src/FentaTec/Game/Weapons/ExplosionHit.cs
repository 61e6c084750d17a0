using FentaTec.Core.Numerics;

namespace FentaTec.Game.Weapons;

/// <summary>
/// One explosion, as the runtime host resolved it.
/// </summary>
/// <param name="Team">The team the explosion belongs to.</param>
/// <param name="FullRange">The range of full damage.</param>
/// <param name="FalloffRange">The range over which the damage falls off.</param>
/// <param name="Owner">The object that caused the explosion, if any.</param>
/// <param name="Context">An opaque host handle.</param>
public readonly record struct ExplosionHit(
    Vector3d Position,
    int Team,
    float Damage,
    float FullRange,
    float FalloffRange,
    object? Owner,
    object? Context);
