using GarnoVik.Core.Numerics;

namespace GarnoVik.Game.Igi1.Ai;

/// <summary>
/// Per-entity decoded form of an explosion hit for a consumer that fell
/// inside the blast radius.
/// </summary>
/// <param name="Position">World-space epicentre the blast originated at.</param>
/// <param name="RadiusUnits">Configured AOE radius in InternalUnits.</param>
/// <param name="FalloffUnits">Falloff threshold in InternalUnits.</param>
/// <param name="DamageFactor">Dimensionless damage multiplier.</param>
/// <param name="KilledBy">
/// Engine weapon category tagging the shot for the kill-attribution path.
/// </param>
public sealed record Igi1ExplosionHit(
    Vector3d Position,
    float RadiusUnits,
    float FalloffUnits,
    float DamageFactor,
    GarnoVik.Game.Weapons.WeaponCategory KilledBy = GarnoVik.Game.Weapons.WeaponCategory.Projectile)
{
    /// <summary>
    /// Convert the IGI-1 explosion hit to the shared engine's
    /// <see cref="GarnoVik.Game.Weapons.ExplosionHit"/> view.  The IGI-1
    /// projection leaves the target entity unset and passes this hit
    /// along as the source.
    /// </summary>
    public GarnoVik.Game.Weapons.ExplosionHit ToShared() =>
        new(
            Position,
            -1,
            DamageFactor,
            RadiusUnits,
            FalloffUnits,
            null,
            this);

    /// <summary>
    /// Synthesise an IGI-1 hit from a shared-engine value; useful for the
    /// reverse path where a foreign-engine impact packet needs to drive
    /// the IGI-1 receiver table.
    /// </summary>
    public static Igi1ExplosionHit FromShared(in GarnoVik.Game.Weapons.ExplosionHit hit) =>
        new(
            Position: hit.Position,
            RadiusUnits: hit.FullRange,
            FalloffUnits: hit.FalloffRange,
            DamageFactor: hit.Damage,
            KilledBy: GarnoVik.Game.Weapons.WeaponCategory.Projectile);
}
