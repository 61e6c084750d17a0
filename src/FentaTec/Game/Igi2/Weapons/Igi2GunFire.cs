/*
 * Fires one round of a gun: it may scatter each bullet's aim within a cone, launches one
 * projectile per bullet, then puts back the base aim for the AI shot events. It also works out the
 * next-fire delay from rounds per minute, the random kickback scaled by rounds already fired, the
 * muzzle flash and casing on the holder, and the fire sound. The owner's Random is drawn in a
 * fixed order: spread, kickback, then casing, so reordering the steps changes results for a given
 * seed. Release plays the second fire sound for a looped sound when the rounds in succession equal
 * the clip size.
 */
using System;
using System.Linq;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Weapons;

public sealed class Igi2GunFire : IIgi2FireHandler
{
    /// <summary>
    /// Event ids and flags passed to SendAiEvent. The loud event and the visibility ticks apply
    /// only when the gun's AIdetectionRange exceeds LoudRange.
    /// </summary>
    public const float LoudRange = 20480f;
    public const float LoudEventRadius = 614400f;
    public const int LoudVisibilityTicks = 15;
    public const int LoudShotEvent = 39;
    public const int ShotEvent = 15;
    public const int ShotLineEvent = 23;
    public const int LoudShotFlags = 706;
    public const int ShotFlags = 1090;
    public const int ShotLineFlags = 1314;
    private const float DegreesToRadians = 0.017453292f;

    private readonly Igi2WeaponTables _tables;

    public Igi2GunFire(Igi2WeaponTables tables)
    {
        ArgumentNullException.ThrowIfNull(tables);
        _tables = tables;
    }

    public bool HasRelease => true;

    /// <summary>
    /// Returns Nothing, with no projectile, event or sound, when the projectile task type is 512 or
    /// when there is no operator or current item.
    /// </summary>
    public Igi2FireResult Fire(in Igi2FireRequest request)
    {
        // The cast throws if the fire type parameters are not a gun task.
        var gun = (Igi2GunTask)request.FireTypeParameters;
        if (gun.ProjectileTaskType == 512 || request.Operator is not { } owner ||
            request.Weapon.Inventory.Current is not { } item)
        {
            return Igi2FireResult.Nothing;
        }

        var random = owner.Random;
        var effects = request.Weapon.Effects;
        int mode = item.ActiveFireMode;
        // When bullets count as rounds, the loaded count for the mode caps them. For example, 8
        // per round with 3 loaded gives 3. With none loaded no projectile launches, but events and
        // sounds still run.
        int bullets = gun.CountBulletsPerRoundAsRounds
            ? Math.Min(LoadedForMode(item, mode, gun.BulletsPerRound), gun.BulletsPerRound)
            : gun.BulletsPerRound;

        var o = request.Orientation;
        // A copy of the unscattered aim, so every bullet scatters from the same base and offsets
        // never build up.
        float[] base3x3 = o.ToArray();

        Igi2AmmoTypeTask ammo = _tables.Ammo(gun.AmmoTypeId);
        for (int i = 0; i < bullets; i++)
        {
            // A lone bullet flies along the aim without spread.
            if (bullets > 1) { Spread(random, gun.BulletsPerRoundSpreadDegrees, base3x3, o); }
            request.Weapon.CreateProjectile(new Igi2ProjectileLaunch(
                gun.ProjectileTaskType, request.Position, o.ToArray(), request.ParentSpeed, gun.MuzzleVelocityMps,
                gun.EffectiveRangeMeters, request.HeldTime, request.WeaponType, ammo), gun);
        }

        Array.Copy(base3x3, o, base3x3.Length);   // restore the intended aim for the event direction

        // The rounds consumed: the bullet count when bullets count as rounds, else 1.
        int rounds = gun.CountBulletsPerRoundAsRounds ? bullets : 1;
        // Seconds per round times 30, plus 0.5 before conversion. For example, 600 rpm gives 0.1 ×
        // 30 + 0.5 = 3.5.
        int nextFire = FentaTec.Core.Numerics.X87Single.ToInt32(
            (X87Single)60f / (X87Single)gun.RoundsPerMinute * (X87Single)30f + (X87Single)0.5f);
        var (kickback, crosshair) = Kickback(random, gun, request.RoundsFired);

        RaiseEvents(gun, request, owner, effects);
        ShowShot(gun, request, owner, effects, random);
        PlayFireSound(gun, request.WeaponType, mode, request.HeldTime, effects);

        return new Igi2FireResult(rounds, nextFire, gun.KickbackDampingFactor,
            gun.CrosshairDampingFactor, kickback, crosshair);
    }

    public Igi2FireResult Release(in Igi2FireRequest request)
    {
        var gun = (Igi2GunTask)request.FireTypeParameters;
        // With no current item the mode defaults to 0.
        int mode = request.Weapon.Inventory.Current?.ActiveFireMode ?? 0;
        if (gun.IsFireSoundLooped(mode) && request.WeaponType.RoundsInSuccession(mode) == gun.RoundsPerClip)
        {
            request.Weapon.Effects.PlaySound(0, gun.FireSound2, false);
        }
        return default;
    }

    private static int LoadedForMode(Igi2WeaponItem item, int mode, int bulletsPerRound)
        => mode < 2 ? item.Loaded(mode) : bulletsPerRound;

    /// <summary>
    /// Takes a random heading in [0, 2π) and a radius of tan(spread) times a uniform draw. It
    /// builds the unit vector (x, 1, y)·z, rotates it by o (column 1 is forward, columns 0 and 2
    /// the sides) and writes an orthonormal frame into into. Its new forward f is that direction,
    /// its column 0 is f × old column 2, and its column 2 is that result × f.
    /// </summary>
    private static void Spread(IgiRandom random, float spreadDegrees, float[] o, float[] into)
    {
        X87Single direction = (X87Single)random.NextDouble() * (X87Single)6.283185307179589;
        X87Single magnitude = (X87Single)Math.Tan(((X87Single)spreadDegrees * (X87Single)DegreesToRadians).Value)
            * (X87Single)random.NextDouble();

        float x = (X87Single.Sin(direction) * magnitude).F;
        X87Single y = X87Single.Cos(direction) * magnitude;
        X87Single z = (X87Single)1d / X87Single.Sqrt((X87Single)x * (X87Single)x + y * y + (X87Single)1d);
        float sx = ((X87Single)x * z).F;
        float t = z.F;
        X87Single sy = y * z;
        float fx = ((X87Single)o[1] * (X87Single)t + (X87Single)o[0] * (X87Single)sx + (X87Single)o[2] * sy).F;
        float fy = ((X87Single)o[4] * (X87Single)t + (X87Single)o[3] * (X87Single)sx + (X87Single)o[5] * sy).F;
        float fz = ((X87Single)o[7] * (X87Single)t + (X87Single)o[6] * (X87Single)sx + (X87Single)o[8] * sy).F;

        float ix = ((X87Single)fy * (X87Single)o[8] - (X87Single)fz * (X87Single)o[5]).F;
        float iy = (-((X87Single)fx * (X87Single)o[8] - (X87Single)fz * (X87Single)o[2])).F;
        float iz = ((X87Single)fx * (X87Single)o[5] - (X87Single)fy * (X87Single)o[2]).F;
        float jx = ((X87Single)iy * (X87Single)fz - (X87Single)iz * (X87Single)fy).F;
        float jy = (-((X87Single)ix * (X87Single)fz - (X87Single)iz * (X87Single)fx)).F;
        float jz = ((X87Single)ix * (X87Single)fy - (X87Single)iy * (X87Single)fx).F;

        // Each lambda fixes the order of the sum of squares, and the i axis uses a different
        // order. Floating-point addition is not associative, so the order can change the last
        // bits.
        var iAxis = Normalised(ix, iy, iz,
            (X, Y, Z) => (X87Single)Y * (X87Single)Y + (X87Single)Z * (X87Single)Z + (X87Single)X * (X87Single)X);
        var fAxis = Normalised(fx, fy, fz,
            (X, Y, Z) => (X87Single)X * (X87Single)X + (X87Single)Y * (X87Single)Y + (X87Single)Z * (X87Single)Z);
        var jAxis = Normalised(jx, jy, jz,
            (X, Y, Z) => (X87Single)X * (X87Single)X + (X87Single)Y * (X87Single)Y + (X87Single)Z * (X87Single)Z);

        into[0] = iAxis.X;
        into[1] = fAxis.X;
        into[2] = jAxis.X;
        into[3] = iAxis.Y;
        into[4] = fAxis.Y;
        into[5] = jAxis.Y;
        into[6] = iAxis.Z;
        into[7] = fAxis.Z;
        into[8] = jAxis.Z;
    }

    private static (float X, float Y, float Z) Normalised(
        float x, float y, float z, Func<float, float, float, X87Single> squares)
    {
        // A zero vector is returned unchanged to avoid dividing by zero.
        if (x == 0 && y == 0 && z == 0)
        {
            return (x, y, z);
        }
        X87Single s = (X87Single)1d / X87Single.Sqrt(squares(x, y, z));
        return ((s * (X87Single)x).F, (s * (X87Single)y).F, (s * (X87Single)z).F);
    }

    private static (float Alpha, float Gamma) Kickback(IgiRandom random, Igi2GunTask gun, int roundsFired)
    {
        // A draw in [-|min|, max - min - |min|). For example, min -2 and max 3 give r·5 - 2, a
        // value in [-2, 3). Gamma rounds the difference to float before multiplying.
        float alpha = ((X87Single)random.NextDouble()
            * ((X87Single)gun.MaxAlphaKickbackDegrees - (X87Single)gun.MinAlphaKickbackDegrees)
            - (X87Single)Math.Abs(gun.MinAlphaKickbackDegrees)).F;
        float gamma = ((X87Single)random.NextDouble()
            * (X87Single)((X87Single)gun.MaxGammaKickbackDegrees - (X87Single)gun.MinGammaKickbackDegrees).F
            - (X87Single)Math.Abs(gun.MinGammaKickbackDegrees)).F;

        // Rounds fired over the attack time, capped at 1, raised to the acceleration, plus the
        // floor, then clamped to [0, 1]. For example, 2 rounds, attack time 4, acceleration 2 and
        // floor 0.1 give 0.25² + 0.1 = 0.1625.
        X87Single attackRatio = (X87Single)(double)roundsFired / (X87Single)gun.KickbackFactorAttackTime;
        X87Single accelerated = (X87Single)(Math.Pow(attackRatio.Value < 1.0 ? attackRatio.F : 1.0,
            gun.KickbackFactorAcceleration)) + (X87Single)gun.KickbackFactorFloor;
        if (accelerated.Value < 0)
        {
            accelerated = (X87Single)0d;
        }
        else if (accelerated.Value > 1)
        {
            accelerated = (X87Single)1d;
        }

        float Clamp(float value, float min, float max)
            => min <= value ? (max < value ? max : value) : min;
        return (((X87Single)Clamp(alpha, gun.MinAlphaKickbackDegrees, gun.MaxAlphaKickbackDegrees) * accelerated).F,
            ((X87Single)Clamp(gamma, gun.MinGammaKickbackDegrees, gun.MaxGammaKickbackDegrees) * accelerated).F);
    }

    private static void RaiseEvents(Igi2GunTask gun, in Igi2FireRequest request, IIgi2WeaponOwner owner, IIgi2WeaponEffects effects)
    {
        var o = request.Orientation;
        // The range is EffectiveRangeMeters × 4096 along the forward column. The side columns are
        // multiplied by zero, so they add nothing.
        X87Single range = (X87Single)gun.EffectiveRangeMeters * (X87Single)4096f;
        var direction = new Vector3f(
            (((X87Single)o[2] + (X87Single)o[0]) * (X87Single)0f + range * (X87Single)o[1]).F,
            (((X87Single)o[5] + (X87Single)o[3]) * (X87Single)0f + range * (X87Single)o[4]).F,
            (((X87Single)o[8] + (X87Single)o[6]) * (X87Single)0f + range * (X87Single)o[7]).F);
        float detectionRange = gun.AIdetectionRange;

        if (detectionRange > LoudRange)
        {
            effects.SendAiEvent(new Igi2WeaponAiEvent(
                LoudShotEvent, LoudShotFlags, LoudEventRadius, request.Position, direction, owner.Team, owner, owner));
        }

        effects.SendAiEvent(new Igi2WeaponAiEvent(
            ShotEvent, ShotFlags, detectionRange, request.Position, direction, owner.Team, owner, owner));
        effects.SendAiEvent(new Igi2WeaponAiEvent(
            ShotLineEvent, ShotLineFlags, detectionRange, request.Position, direction, owner.Team, owner, owner));

        if (detectionRange > LoudRange)
        {
            owner.IgnoreLightOnVisibility(LoudVisibilityTicks);
        }
    }

    /// <summary>
    /// The colour sent to owner.Flash on every shot that is shown.
    /// </summary>
    private static readonly Vector3f HolderFlash = new(1f, 0.8f, 0.5f);

    private static void ShowShot(Igi2GunTask gun, in Igi2FireRequest request, IIgi2WeaponOwner owner,
        IIgi2WeaponEffects effects, IgiRandom random)
    {
        int holderCount = owner.WeaponObjectCount();
        // With no holder objects, or in zoom mode, no flash and no casing are shown.
        if (holderCount == 0 || owner.IsZoomMode)
        {
            return;
        }

        // The parity of total bullets fired alternates between holders 0 and 1, capped at
        // holderCount - 1, so a single holder always gets 0.
        int holder = Math.Min(request.Weapon.Inventory.TotalBulletsFired % 2, holderCount - 1);
        owner.Flash(HolderFlash);

        // Empty sprite names become null. A flash record is kept only when at least one sprite
        // exists.
        string? front = gun.MuzzleFlashFrontSprite.Length == 0 ? null : gun.MuzzleFlashFrontSprite;
        string? side = gun.MuzzleFlashSideSprite.Length == 0 ? null : gun.MuzzleFlashSideSprite;
        effects.MuzzleFlash(holder, front, gun.MuzzleFlashSize);
        if (front is not null || side is not null)
        {
            request.Weapon.Flashes.Add(new Igi2MuzzleFlash(holder, front, side, gun.MuzzleFlashSize));
        }

        if (gun.BulletCasingModel.Length == 0)
        {
            return;
        }

        bool isRocket = request.WeaponType.WeaponType == 0;
        // The bounded draw minus 10 is cast back to int, so small draws give negative offsets. The
        // offset is added to 30 degrees for weapon type 0 and to 60 otherwise, then converted to
        // radians.
        float angle = ((X87Single)(double)((int)(random.NextBounded(20u) - 10u) + (isRocket ? 30 : 60))
            * (X87Single)DegreesToRadians).F;
        effects.EjectCasing(new Igi2CasingEjection(
            holder, gun.BulletCasingModel, angle, isRocket,
            ((int)random.NextRaw() & 1, (int)(random.NextRaw() % 5), (int)(random.NextRaw() % 5))));
    }

    private static void PlayFireSound(Igi2GunTask gun, Igi2WeaponTypeTask weaponType, int mode, int heldTime,
        IIgi2WeaponEffects effects)
    {
        // The sound starts only on the first frame of a press, when held time is 0.
        if (heldTime != 0)
        {
            return;
        }

        string sound = gun.FireSound(mode);
        if (!gun.IsFireSoundLooped(mode))
        {
            effects.PlaySound(0, sound, false);
        }
        else if (weaponType.RoundsInSuccession(mode) == gun.RoundsPerClip)
        {
            effects.PlaySound(0, sound, true);
        }
        else
        {
            effects.ClearSoundSequence();
            effects.AddSoundToSequence(sound, weaponType.FireSoundStopTime(mode));
            effects.AddSoundToSequence(gun.FireSound2, -1f);
        }
    }
}
