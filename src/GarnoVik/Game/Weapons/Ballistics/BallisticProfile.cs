using GarnoVik.Core.Weapons;

namespace GarnoVik.Game.Weapons.Ballistics;

/// <summary>
/// A weapon's projectile mechanics reduced to two numbers the shot needs: how fast it
/// leaves the barrel and how much of that it keeps over a unit of flight. Both come
/// from the weapon's muzzle velocity and the round's calibre.
///
/// Only guns, pistols and shotguns get one.
/// </summary>
public readonly record struct BallisticProfile(float UnitsPerSecond, float DragPerUnit)
{
    /// <summary>Sea-level air, kg/m³.</summary>
    public const float AirDensity = 1.225f;

    /// <summary>
    /// Used together with AirDensity in the quadratic drag term 0.5 * rho * Cd * A / m.
    /// </summary>
    public const float DragCoefficient = 0.29f;

    /// <summary>
    /// Weapons slower than this get no profile; faster ones are clamped down to
    /// <see cref="MaximumMetresPerSecond"/>.
    /// </summary>
    public const float MinimumMetresPerSecond = 100f;

    public const float MaximumMetresPerSecond = 1500f;

    /// <summary>kg/m³.</summary>
    public const float LeadDensity = 11340f;

    public float UnitsPerSecond { get; init; } = UnitsPerSecond;

    public float DragPerUnit { get; init; } = DragPerUnit;

    /// <summary>
    /// Null for a weapon that is not a gun, pistol or shotgun, or that is slower than
    /// <see cref="MinimumMetresPerSecond"/>.
    /// </summary>
    public static BallisticProfile? TryCreate(WeaponType weapon, AmmoType? ammo)
    {
        ArgumentNullException.ThrowIfNull(weapon);

        // The minimum check runs on the unclamped velocity; only velocities that pass are clamped.
        if (weapon.Category is not (WeaponCategory.Gun or WeaponCategory.Pistol or WeaponCategory.Shotgun)
            || weapon.MuzzleVelocity < MinimumMetresPerSecond)
        {
            return null;
        }

        // Metres are scaled to 4096 units. For example, 900 m/s becomes 3,686,400 units/s, and
        // 2000 m/s is clamped to 1500 m/s, which becomes 6,144,000 units/s.
        return new BallisticProfile(
            Math.Min(weapon.MuzzleVelocity, MaximumMetresPerSecond) * 4096f,
            DragConstantPerUnit(weapon.CalibreId, ammo));
    }

    /// <summary>
    /// Unlisted calibre ids fall back to a 9 mm diameter.
    /// </summary>
    public static float DiameterInMillimetres(int calibreId) => calibreId switch
    {
        12 => 8.4f,
        44 => 10.9f,
        127 => 12.7f,
        357 => 9.1f,
        556 => 5.7f,
        762 => 7.85f,
        919 => 9f,
        1000 => 9f,
        10004 => 7.85f,
        _ => 9f,
    };

    /// <summary>
    /// The round's table mass, or the mass of a lead sphere of its diameter if that is
    /// greater - doubled for every calibre but the 12-gauge.
    /// </summary>
    public static float MassForDragInGrams(int calibreId, float tableMassInGrams)
    {
        float radiusMetres = DiameterInMillimetres(calibreId) * 0.001f * 0.5f;
        // Mass of a lead sphere in grams. For example, a 9 mm diameter gives about 4.33 g, which
        // is doubled to about 8.66 g.
        float equivalentSphereGrams = LeadDensity * (4f / 3f) * float.Pi * radiusMetres * radiusMetres * radiusMetres * 1000f;
        float sphereComputedMass = calibreId == 12
            ? equivalentSphereGrams
            : equivalentSphereGrams * 2f;

        // A table mass of 0, as when there is no ammo row, always gives the sphere mass, so the
        // mass is never zero and the division later is safe.
        return Math.Max(tableMassInGrams, sphereComputedMass);
    }

    /// <param name="ammo">
    /// The weapon's own ammo row, or <c>null</c>, which counts as no table mass.
    /// </param>
    private static float DragConstantPerUnit(int calibreId, AmmoType? ammo)
    {
        float radiusMetres = DiameterInMillimetres(calibreId) * 0.001f * 0.5f;
        float crossSectionSquareMetres = float.Pi * radiusMetres * radiusMetres;
        float massKilograms = MassForDragInGrams(calibreId, ammo?.MassInGrams ?? 0f) * 0.001f;

        // Divided by 4096 so the drag applies per game unit rather than per metre, matching the
        // 4096 units/s scale of the speed.
        return AirDensity * DragCoefficient * 0.5f * crossSectionSquareMetres / massKilograms / 4096f;
    }
}
