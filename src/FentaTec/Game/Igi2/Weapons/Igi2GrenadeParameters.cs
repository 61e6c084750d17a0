using System;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// The grenade parameters of a grenade weapon type fire type pool: the explosion type, the
/// throw angle and exponent, the damage factor, the explosion radius and the falloff range.
/// </summary>
/// <param name="ExplosionType">The explosion type, <c>0</c> explode, <c>1</c> flash bang, <c>2</c> smoke.</param>
/// <param name="ThrowIdealAngleDegrees">The ideal throw angle, in degrees.</param>
/// <param name="ThrowGammaExponent">The exponent of the vertical motion equation.</param>
/// <param name="ExplosionDamageFactor">The spatial damage factor of the explosion, a fraction of one.</param>
/// <param name="ExplosionRadiusMeters">The explosion radius, in meters.</param>
/// <param name="ExplosionFalloffMeters">The explosion falloff range, in meters.</param>
/// <remarks>
/// Read from the records <c>"Explosion Type"</c>, <c>"Throw Ideal Angle (degrees)"</c>,
/// <c>"Throw Gamma Exponent"</c>, <c>"Explosion Damage Factor"</c>,
/// <c>"Explosion Radius (meters)"</c> and <c>"Explosion Falloff (meters)"</c>.
/// </remarks>
public readonly record struct Igi2GrenadeParameters(
    int ExplosionType,
    float ThrowIdealAngleDegrees,
    float ThrowGammaExponent,
    float ExplosionDamageFactor,
    float ExplosionRadiusMeters,
    float ExplosionFalloffMeters)
{
    /// <summary>Read the grenade parameters from a grenade weapon type fire type pool, defaulting the absent records.</summary>
    public static Igi2GrenadeParameters Of(GameTask fireType)
    {
        ArgumentNullException.ThrowIfNull(fireType);

        // These defaults hold for every record the fire type does not carry: an explosive grenade
        // with a 120 degree throw, gamma 1, full damage, a 5 meter radius and no falloff.
        var explosionType = 0;
        var idealAngle = 120f;
        var gamma = 1f;
        var damageFactor = 1f;
        var radius = 5f;
        var falloff = 0f;

        // Records are read in child order and a later record of the same tag overwrites an earlier
        // one.
        foreach (var child in fireType.Children)
        {
            // A tag is matched only with its expected value type; a real-valued "Explosion Type"
            // or an integer radius record is ignored and the default stays.
            switch (child)
            {
                case Igi2TagItemInt32Task { TagName: "Explosion Type" } intValue:
                    explosionType = intValue.Value;
                    break;
                case Igi2TagItemReal32Task { TagName: "Throw Ideal Angle (degrees)" } realValue:
                    idealAngle = realValue.Value;
                    break;
                case Igi2TagItemReal32Task { TagName: "Throw Gamma Exponent" } realValue:
                    gamma = realValue.Value;
                    break;
                case Igi2TagItemReal32Task { TagName: "Explosion Damage Factor" } realValue:
                    damageFactor = realValue.Value;
                    break;
                case Igi2TagItemReal32Task { TagName: "Explosion Radius (meters)" } realValue:
                    radius = realValue.Value;
                    break;
                case Igi2TagItemReal32Task { TagName: "Explosion Falloff (meters)" } realValue:
                    falloff = realValue.Value;
                    break;
            }
        }

        return new Igi2GrenadeParameters(explosionType, idealAngle, gamma, damageFactor, radius, falloff);
    }
}
