using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Weapons;

/// <summary>
///     One retail pellet from a firearm discharge. <c>Origin</c> is the IGIWin-style weapon muzzle,
///     <c>Direction</c> includes burst/random cone spread, <c>RangeInUnits</c> is the per-weapon
///     <c>MaximumRange * worldScale</c>, and <c>SpeedMetresPerSecond</c> is copied from the selected
///     weapon's non-zero <c>.wpn</c> muzzle initial velocity.
/// </summary>
public readonly record struct GunProjectile(
    Vector3d Origin,
    Vector3f Direction,
    float RangeInUnits,
    float SpeedMetresPerSecond = 0)
{
    /// <summary>
    ///     Retail wpn native velocity converted to native map units/tick: native metres/second
    ///     multiplied by 4096 native units/metre and divided by the engine's 30 Hz scheduler.
    /// </summary>
    public Vector3f VelocityUnitsPerTick => Direction * (SpeedMetresPerSecond * 4096f / 30f);
}

/// <summary>
///     The player's selected retail gun: one selected weapon and its one-time chosen ammo/model type,
///     advanced by the original 30 Hz tick and gated on selection/reload/cockpit state.
/// </summary>
public sealed class HeldGun
{
    /// <summary>
    /// Shared empty list for blocked shots, which avoids an allocation each time a shot is blocked.
    /// </summary>
    private static readonly IReadOnlyList<GunProjectile> NoProjectiles = Array.Empty<GunProjectile>();
    private readonly List<GunProjectile> _projectiles = new();

    public HeldGun(WeaponType weapon, AmmoType? ammo = null)
    {
        ArgumentNullException.ThrowIfNull(weapon);

        Weapon = weapon;
        Ammo = ammo;
    }

    public bool MadeAtRunTime { get; init; }

    public GunState State { get; } = new GunState();

    /// <summary>Retail weapon record from IGIWin.exe <c>.wpn</c> blocks.</summary>
    public WeaponType Weapon { get; }

    /// <summary>One selectable <c>AMCs</c> ammo type and its per-type model; null for shellless weapons.</summary>
    public AmmoType? Ammo { get; }

    /// <summary>True when the selected weapon uses one of its <c>AMCs</c> ammo types.</summary>
    public bool ConsumesAmmunition => Ammo != null;

    /// <summary>
    ///     <see langword="true"/> fires the selected ammo's graphics without drawing its rounds from
    ///     the per-ammo magazine.
    /// </summary>
    public bool PreserveMagazine { get; set; }

    /// <summary>Rounds come from the per-ammo clip; <see cref="PreserveMagazine"/>'s borrowed firing does not.</summary>
    public bool DrawsFromMagazine => ConsumesAmmunition && !PreserveMagazine;

    /// <summary>Current per-ammo clip count, lazily starting at <c>WpnBaseRoundsPerClip</c>.</summary>
    public int RoundsInClip => State.RoundsInClip;

    /// <summary>Reserve rounds of the selected ammo type, ignoring clip space.</summary>
    public int Reserve(AmmoPool pool)
    {
        ArgumentNullException.ThrowIfNull(pool);

        if (Ammo != null)
            return pool.Count(Ammo.AmmoId);

        // A medipack has no ammo type but still counts the pool entry with id 12. Other weapons
        // without ammo report 0.
        return Weapon.Category == WeaponCategory.Medipack ? pool.Count(12) : 0;
    }

    /// <summary>Advance selection and cycle cooldowns. Held/board/cockpit gates live in the caller.</summary>
    public void Tick(bool triggerHeld)
    {
        // Medipacks skip the selection and cycle state entirely, so their cooldowns never advance.
        if (Weapon.Category != WeaponCategory.Medipack)
            State.Tick(Weapon, triggerHeld);
    }

    /// <summary>Refill the selected ammo clip from its own type reserve; ammo-less weapons return 0.</summary>
    public int Reload(AmmoPool pool)
    {
        ArgumentNullException.ThrowIfNull(pool);
        if (Ammo == null)
            return 0;

        // The clip count starts lazily at the base value, so it must be initialised before
        // computing the space left.
        State.EnsureLoaded(Weapon);
        // Requests only the space left, e.g. 30 per clip with 12 loaded asks for 18. The clip
        // grows by what Take returns, which may be less when the reserve runs low.
        int requested = Weapon.RoundsPerClip - State.RoundsInClip;
        if (requested <= 0)
            return 0;

        int loaded = pool.Take(Ammo.AmmoId, requested);
        State.RoundsInClip += loaded;
        return loaded;
    }

    /// <summary>Per-ammo shotgun shell insertion from that ammo type's own clip/reserve.</summary>
    public int LoadShell(AmmoPool pool)
    {
        ArgumentNullException.ThrowIfNull(pool);
        if (Ammo == null)
            return 0;

        State.EnsureLoaded(Weapon);
        int missing = Weapon.RoundsPerClip - State.RoundsInClip;
        // Inserts at most one shell per call, and only when the reserve actually yields one. The
        // return value is the space before insertion, e.g. a clip of 8 holding 5 returns 3 and
        // reaches 6.
        if (missing > 0 && pool.Take(Ammo.AmmoId, 1) == 1)
            State.RoundsInClip++;

        // Reports the space before the insert, clamped to zero when the clip is already full or
        // overfilled.
        return Math.Max(0, missing);
    }

    public GunFireResult Fire(
        bool triggerHeld,
        Vector3d origin,
        Vector3f forward,
        Vector3f right,
        Vector3f up,
        IgiRandom random,
        float? speedOverrideMetresPerSecond = null)
    {
        ArgumentNullException.ThrowIfNull(random);

        // Medipacks never get a lazily filled clip. GunFiring.Evaluate receives ConsumesAmmunition
        // to decide the clip gate.
        if (Weapon.Category != WeaponCategory.Medipack)
            State.EnsureLoaded(Weapon);
        GunFireBlock block = GunFiring.Evaluate(Weapon, State, triggerHeld, ConsumesAmmunition);
        // Releasing the trigger restarts the burst count even when the shot is blocked, so the
        // next press starts again from the zero-cone first round.
        if (!triggerHeld)
            State.RoundsThisBurst = 0;

        // Every blocked result shares one empty list and carries zero recoil, with no random
        // values consumed.
        if (block != GunFireBlock.None)
            return new GunFireResult(false, block, 0, 0, NoProjectiles);

        // The list is reused across shots, and the result receives a ToArray copy, so earlier
        // results keep their projectiles after this Clear.
        _projectiles.Clear();

        // IGIWin SMGSpreadAngleA/B: first round has zero cone; second round uses base,
        // third through sixth use tightened angles, after which it reuses that last value.
        float coneAngle = GunFiring.ConeAngle(Weapon, State.RoundsThisBurst);
        float range = GunShotBallistics.RangeInUnits(Weapon);
        for (int i = 0; i < Weapon.BulletsPerRound; i++)
        {
            Vector3f direction = forward;
            // A zero cone keeps every bullet on the exact forward ray and draws no random numbers,
            // which keeps the random sequence in step with the retail behaviour.
            if (coneAngle != 0)
            {
                // Only cone bullets consume random values; the NIB calls cone functions only when
                // runtime angle data is used.
                Span<float> random4 = stackalloc float[4] { random.NextSingle(), random.NextSingle(), random.NextSingle(), random.NextSingle() };
                var (pan, tilt) = GunFiring.SampleCone(coneAngle, random4);
                direction = GunFiring.RetailConeDirection(forward, pan, tilt);
            }

            // A speed override replaces the weapon's muzzle velocity for every bullet of this
            // round.
            _projectiles.Add(new GunProjectile(
                origin,
                direction,
                range,
                speedOverrideMetresPerSecond ?? Weapon.MuzzleVelocity));
        }

        // Bookkeeping runs only after all bullets exist, so the next Fire call sees the advanced
        // burst count and its cone. DrawsFromMagazine is false under PreserveMagazine, so those
        // shots leave the clip unchanged.
        State.OnRoundFired(Weapon, DrawsFromMagazine);

        // Recoil is sampled after the cone values, so its random draws always follow those of the
        // bullets in this shot.
        var (recoilX, recoilZ) = SampleRecoil(Weapon, random);
        return new GunFireResult(true, GunFireBlock.None, recoilX, recoilZ, _projectiles.ToArray());
    }

    /// <summary>
    ///     IGIWin's per-round recoil sampling shape: a circular sample scaled by the
    ///     weapon's random recoil plus the fixed recoil term, both degrees to radians (IGIWin.exe
    ///     <c>RoundRand02</c>/<c>DoRecoil</c>).
    /// </summary>
    public static (float pitchRadians, float yawRadians) SampleRecoil(WeaponType weapon, IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        ArgumentNullException.ThrowIfNull(random);

        float x, z;
        // Rejection sampling: each of a and b in [0, 1) is mapped to x and z in [-1, 1), and pairs
        // outside the unit circle are drawn again, so the random term lies on a disc. Each retry
        // consumes two more random values.
        do
        {
            float a = random.NextSingle();
            x = a - 0.5f + (a - 0.5f);
            float b = random.NextSingle();
            z = b - 0.5f + (b - 0.5f);
        }
        while (MathF.Sqrt(z * z + x * x) > 1f);

        // Rounded float value of pi/180, so one degree of recoil becomes about 0.01745 radians.
        const float degreesToRadians = 0.017453292f;
        float randomX = weapon.RandomRecoilX * degreesToRadians * x;
        float fixedX = weapon.FixedRecoilX * degreesToRadians;
        float randomZ = weapon.RandomRecoilZ * degreesToRadians * z;
        float fixedZ = weapon.FixedRecoilZ * degreesToRadians;
        return (randomX + fixedX, randomZ + fixedZ);
    }
}

/// <summary>
///     The outcome of one firing action. <c>Fired=false</c> has gates (empty clip, cooldown, sprint/
///     cockpit, reload guard) while <c>Fired=true</c> has one or more projectiles from the weapon's
///     per-action bullet count and optional retail burst cones.
/// </summary>
public readonly record struct GunFireResult(bool Fired, GunFireBlock Block, float RecoilX, float RecoilZ, IReadOnlyList<GunProjectile> Projectiles);

/// <summary>
///     A flying M203 grenade: retail <c>108_05_1</c> model, ballistic step, and detonation on surface
///     contact or radius (IGIWin.exe <c>KM209_Init</c>/<c>KM209_AI</c>).
/// </summary>
/// <param name="Origin">The spawn point.</param>
/// <param name="Direction">The aim-ray unit direction.</param>
/// <param name="MuzzleVelocityKilometresPerHour">The initial muzzle velocity.</param>
/// <param name="ExplosionRadiusMetres">Wpn weapon Range.</param>
/// <param name="ActivateRadiusMetres">The airborne contact radius.</param>
/// <param name="ModelName">Defaults to <c>108_05_1</c>.</param>
/// <param name="Orientation">Initial M203 model orientation matrix.</param>
public readonly record struct M203Projectile(
    Vector3d Origin,
    Vector3f Direction,
    float MuzzleVelocityKilometresPerHour,
    float ExplosionRadiusMetres,
    float ActivateRadiusMetres,
    string ModelName = "108_05_1",
    Matrix3f Orientation = default);

/// <summary>
///     The M203 detonation at its landing point: one area-damage shape carrying its own
///     blast radius, weapon Range, and weapon DamageFactor (IGIWin.exe <c>KM209_AI</c> landing
///     branch).
/// </summary>
/// <param name="Position">The impact position.</param>
/// <param name="DamageFactor">Weapon damage factor.</param>
/// <param name="RadiusUnits">Weapon Range in native units.</param>
/// <param name="FalloffUnits">Damage falloff distance in native units.</param>
/// <param name="Normal">Surface normal for impact contact damage.</param>
/// <param name="ActivateRadiusUnits">Contact radius in native units.</param>
public readonly record struct M203Detonation(Vector3d Position, float DamageFactor, float RadiusUnits, float FalloffUnits, Vector3f Normal = default, float ActivateRadiusUnits = 0);
