namespace GarnoVik.Game.Weapons;

/// <summary>
/// Grenade/flashbang detonation damage.
///
/// <para>A blast is modelled as a point light: the target's damage <i>dose</i> is the intensity
/// the light reaches the subject with.</para>
/// </summary>
public static class ExplosionDamage
{
    /// <summary>The damage zone every explosive subject is built for.</summary>
    public const int Zone = 13;

    /// <summary>
    /// The subject's body radius as a fraction of its collision radius.
    /// </summary>
    public const float BodyRadiusScale = 0.33333334f;

    /// <summary>World units per metre — the engine's length scale.</summary>
    public const float UnitsPerMetre = 4096f;

    /// <summary>
    /// Default grenade damage factor.
    /// </summary>
    public const float DefaultGrenadeDamageFactor = 1.3f;

    /// <summary>Default grenade radius in metres.</summary>
    public const float DefaultGrenadeRadiusMetres = 7.0f;

    /// <summary>Default grenade falloff in metres.</summary>
    public const float DefaultGrenadeFalloffMetres = 4.0f;

    /// <summary>Default flashbang radius in metres.</summary>
    public const float DefaultFlashbangRadiusMetres = 10.0f;

    /// <summary>Default flashbang falloff in metres.</summary>
    public const float DefaultFlashbangFalloffMetres = 15.0f;

    /// <summary>Default flashbang damage factor.</summary>
    public const float DefaultFlashbangDamageFactor = 1.0f;

    /// <summary>
    /// Distance falloff of a blast, in world units.
    /// <c>(falloff - max(0, distance - bodyRadius - radius)) * damageFactor / falloff</c>.
    /// No inverse-square term: the dose falls off linearly.
    /// </summary>
    public static float Dose(
        float distanceInUnits,
        float bodyRadiusInUnits,
        float radiusInUnits,
        float falloffInUnits,
        float damageFactor)
    {
        // Distance left over after removing the body and blast radius; negative means the body
        // overlaps the blast radius.
        float reach = distanceInUnits - bodyRadiusInUnits - radiusInUnits;

        if (reach < 0f)
        {
            // Inside the blast floor the hit is a full-strength hit.
            return damageFactor;
        }

        // Also catches a zero falloff, so the division below never runs with a zero divisor unless
        // reach is negative.
        if (reach >= falloffInUnits)
        {
            return 0f;
        }

        // Example: grenade defaults give radius 28672 and falloff 16384 units; with body radius
        // 1000 at distance 37864, reach is 8192, so the dose is 8192 × 1.3 / 16384 = 0.65.
        return (falloffInUnits - reach) * damageFactor / falloffInUnits;
    }

    /// <summary>
    /// The part of the subject's body the blast hits, scaled from its collision radius.
    /// </summary>
    public static float EffectiveBodyRadius(float collisionRadiusInUnits)
    {
        // Example: a collision radius of 3000 units gives a body radius of 1000.
        return collisionRadiusInUnits * BodyRadiusScale;
    }

    /// <summary>Converts metres to world units.</summary>
    public static float ToUnits(float metres)
    {
        return metres * UnitsPerMetre;
    }
}
