using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Weapons;

/// <summary>
/// Launch and aim policy for the projectile kinds. Velocity is
/// <see cref="WeaponType.MuzzleVelocity"/>'s scripted metres per second,
/// converted at this boundary to the 30 Hz simulation tick. Hind aim uses
/// the launcher direction.
/// </summary>
public static class MissileFlight
{
    /// <summary>
    /// 12,288 units is 3 metres; 122,880 is 30 metres; 102,400 is 25 metres.
    /// </summary>
    public const float UnitsPerMetre = 4096f;
    public const float HindOffsetUnits = 12288f;
    public const float BallisticLobFactor = 0.125f;
    public const float AntiTankDirectRangeUnits = 122880f;
    public const float AntiTankClimbUnits = 102400f;

    public const float TicksPerSecond = 30f;
    public const float FallbackLaunchMetresPerSecond = 40f;
    public const double BallisticLobFactorDouble = 0.125d;

    /// <summary>The scripted muzzle velocity in metres per second, or the fallback below 100.</summary>
    public static float LaunchSpeedMetresPerSecond(WeaponType weapon)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        // Velocities below 100 are replaced by 40 m/s, so 99 gives 40 while 100 is used as-is.
        return weapon.MuzzleVelocity >= 100f
            ? weapon.MuzzleVelocity
            : FallbackLaunchMetresPerSecond;
    }

    /// <summary>
    /// True for the kinds that keep steering. Bombs are unsteered.
    /// </summary>
    public static bool IsSteered(MissileType type) => type != MissileType.Bomb;

    /// <summary>
    /// The missile family a launcher flies, classified by its script id,
    /// display name, weapon and projectile names.
    /// </summary>
    public static MissileType TypeForLauncher(WeaponType weapon)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        // Joins on spaces so a keyword cannot span the end of one name and the start of the next.
        const char separator = (char)32;
        string candidates = string.Join(separator,
            [weapon.ScriptId, weapon.DisplayName, weapon.Weapon.TypeName, weapon.Projectile.TypeName]);
        // Order matters: a name matching several keywords takes the first family checked, so a
        // "HIND BOMB" is a Hind.
        if (Contains(candidates, "HIND")) {
            return MissileType.HindHelicopter;
        }
        // "TOW" is a plain substring match, so any name containing those letters is classed as
        // anti-tank.
        if (Contains(candidates, "ANTITANK") || Contains(candidates, "ANTI-TANK") || Contains(candidates, "TOW")) {
            return MissileType.MissileAntiTank;
        }
        if (Contains(candidates, "BALLISTIC") || Contains(candidates, "MORTAR")) {
            return MissileType.MissileBallistic;
        }
        if (Contains(candidates, "BOMB")) {
            return MissileType.Bomb;
        }
        return MissileType.MissileDirect;
    }

    private static bool Contains(string haystack, string needle) =>
        haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>Ballistic aim: target height plus one eighth of the distance.</summary>
    public static float BallisticAimHeight(float targetHeight, float distanceToTarget)
        => targetHeight + distanceToTarget * BallisticLobFactor;

    /// <summary>
    /// Anti-tank aim: beyond the top-down direct range (30 metres) it aims
    /// 25 metres above the target; within it, the ballistic lob over the full
    /// range. <paramref name="horizontalDistance"/> is the top-down range,
    /// <paramref name="threeDimensionalDistance"/> the full seeker range.
    /// </summary>
    public static float AntiTankAimHeight(float targetHeight, float horizontalDistance, float threeDimensionalDistance)
        => horizontalDistance > AntiTankDirectRangeUnits
            ? targetHeight + AntiTankClimbUnits
            : BallisticAimHeight(targetHeight, threeDimensionalDistance);

    /// <summary>Anti-tank aim treating distance as horizontal (no height).</summary>
    public static float AntiTankAimHeight(float targetHeight, float horizontalDistance)
        => AntiTankAimHeight(targetHeight, horizontalDistance, horizontalDistance);

    /// <summary>
    /// Aim point for one kind: target, lobbed height, or the Hind's fixed
    /// 3-metre offset along the launcher axis.
    /// </summary>
    public static Vector3d AimPoint(Vector3d origin, Vector3d target, MissileType type, Vector3f launcherAxis = default)
    {
        // Hind aim ignores the target entirely and uses a point 3 m along the launcher axis, or
        // along +Y when no axis is given.
        if (type == MissileType.HindHelicopter)
        {
            Vector3f axis = launcherAxis == default ? Vector3f.UnitY : launcherAxis;
            return new Vector3d(origin.X + axis.X * HindOffsetUnits,
                origin.Y + axis.Y * HindOffsetUnits,
                origin.Z + axis.Z * HindOffsetUnits);
        }
        if (type is MissileType.MissileDirect or MissileType.HindHelicopter or MissileType.Bomb)
        {
            return target;
        }

        double dx = target.X - origin.X;
        double dy = target.Y - origin.Y;
        double horizontal = Math.Sqrt(dx * dx + dy * dy);
        // Only the Z of the aim point is raised; X and Y stay on the target.
        float aimZ = type == MissileType.MissileAntiTank
            ? AntiTankAimHeight((float)target.Z, (float)horizontal, (float)Vector3d.Distance(origin, target))
            : BallisticAimHeight((float)target.Z, (float)Vector3d.Distance(origin, target));
        return new Vector3d(target.X, target.Y, aimZ);
    }

    /// <summary>Launch velocity aimed at the aim point, in native units/tick.</summary>
    public static Vector3f LaunchVelocity(Vector3d origin, Vector3d target, MissileType type, float muzzleVelocityMetresPerSecond, Vector3f launcherAxis = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(muzzleVelocityMetresPerSecond);
        Vector3d delta = AimPoint(origin, target, type, launcherAxis) - origin;
        double deltaLength = Vector3d.Distance(Vector3d.Zero, delta);
        // An aim point equal to the origin yields zero velocity rather than a division by zero.
        if (deltaLength <= double.Epsilon)
        {
            return default;
        }
        // For example, 40 m/s * 4096 / 30 ≈ 5461 units per tick.
        float units = muzzleVelocityMetresPerSecond * UnitsPerMetre / TicksPerSecond;
        return new Vector3f(
            (float)(delta.X / deltaLength) * units,
            (float)(delta.Y / deltaLength) * units,
            (float)(delta.Z / deltaLength) * units);
    }
}
