using System;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// The two fire type parameters a projectile can carry: the damage and penetration factors the task tree
/// stores as Real32 tags.
/// </summary>
public readonly record struct Igi2GunShotParameters(float DamageFactor, float PenetrationPower)
{
    /// <summary>
    /// The tag names read off a projectile's fire type parameters.
    /// </summary>
    public const string DamageFactorTag = "Damage Factor";

    /// <summary>
    /// The tag names are matched ordinally, so case and spacing must match exactly.
    /// </summary>
    public const string PenetrationPowerTag = "Penetration Power";

    /// <summary>
    /// Reads the factors off the parameters children, a unit each when absent.
    /// </summary>
    public static Igi2GunShotParameters Of(GameTask fireType)
    {
        ArgumentNullException.ThrowIfNull(fireType);
        return new Igi2GunShotParameters(Tag(fireType, DamageFactorTag), Tag(fireType, PenetrationPowerTag));
    }

    /// <summary>
    /// The first Real32 child with a matching name wins. A missing tag gives 1, which leaves damage
    /// or penetration unscaled.
    /// </summary>
    private static float Tag(GameTask fireType, string name)
    {
        foreach (GameTask child in fireType.Children)
        {
            if (child is Igi2TagItemReal32Task { TagName: var tag } real && string.Equals(tag, name, StringComparison.Ordinal))
            {
                return real.Value;
            }
        }
        return 1f;
    }
}
