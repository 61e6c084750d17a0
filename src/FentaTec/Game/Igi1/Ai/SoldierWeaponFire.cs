/*
 * Fires the gun an AI soldier holds or mans, once per call when the combat command asks and the
 * gun is ready, and launches its grenades. FireIfAsked first ticks down the cooldown and reload
 * counters and handles reload orders. It then checks the trigger, readiness and the hold-fire
 * order, spends a round, picks an aim point through TurnTo or SprayTarget, and spreads it with
 * SpreadRound. The shot goes to the queued gun-shot task, the OnRound callback and the noise
 * broadcaster. A mounted gun on the brain takes precedence over the held weapon throughout, and
 * the per-agent RoundsThisPull count feeds the spread cone.
 */
namespace FentaTec.Game.Igi1.Ai;

using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Weapons;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

/// <summary>Fires the gun an AI soldier holds or mans, and throws its grenades.</summary>
internal sealed class SoldierWeaponFire(SoldierContext context, SoldierGunShotRounds rounds,
    SoldierNoiseBroadcaster noise)
{
    /// <summary>Scale on the hand-to-target offset of an AI throw.</summary>
    private const double ThrowAhead = 1.1;

    /// <summary>Upward lift per tick added to the vertical speed of an AI throw.</summary>
    private const double ThrowLift = 22.300444444444445;

    /// <summary>
    /// Set to sampled recoil only when a held gun fires. Nothing in this class clears it, so it
    /// keeps its last value until a caller resets it.
    /// </summary>
    public (float Pitch, float Yaw) KickThisTick { get; set; }

    /// <summary>
    /// Raised once for every round fired here, mounted or held.
    /// </summary>
    public int RoundsFired { get; set; }

    /// <summary>
    /// Invoked after each fired round with origin, spread aim point, hit probability, weapon and
    /// the shooter's view.
    /// </summary>
    public SoldierSimulation.SoldierRound? OnRound { get; set; }

    /// <summary>The ammunition, clip, burst and category of the gun a soldier fights with, a mounted gun first.</summary>
    public static AiCombatWeaponState CombatWeaponState(Igi1HumanAi brain, SoldierAgent held)
    {
        // The mounted gun wins only if it carries a weapon. Otherwise the held agent's clip is
        // used, with zero clip and burst sizes and the Gun category when it has no weapon type.
        AiStationaryGun? mounted = brain.MountedGun;
        if (mounted?.Weapon is WeaponType mountedWeapon)
        {
            return new AiCombatWeaponState(mounted.AmmunitionSample, mountedWeapon.RoundsPerClip,
                mountedWeapon.MaximumRoundsPerBurst, mountedWeapon.Category);
        }

        return new AiCombatWeaponState(held.AmmoInClip, held.WeaponType?.RoundsPerClip ?? 0,
            held.WeaponType?.MaximumRoundsPerBurst ?? 0, held.WeaponType?.Category ?? WeaponCategory.Gun);
    }

    /// <summary>Advances the held gun, casts the shot and sparks noise on firing.</summary>
    public bool FireIfAsked(SoldierView view, Igi1HumanAi brain, Vector3d enemyFeet, bool enemyCrouching)
    {
        // May be null. Then only a mounted gun can fire.
        SoldierAgent? member = context.FindAgent(view);
        AiStationaryGun? mounted = brain.MountedGun;
        WeaponType? weapon = mounted?.Weapon ?? member?.WeaponType;
        if (weapon is null)
        {
            return false;
        }

        int roundsPerClip = weapon.RoundsPerClip;

        if (mounted is not null)
        {
            // The mounted cooldown drops by one on every call until it reaches zero.
            if (mounted.FireCooldownTicks > 0)
            {
                mounted.FireCooldownTicks--;
            }
        }
        else if (member is not null)
        {
            // The held cooldown drops by one, but not when CooldownCountedTick already equals the
            // current tick.
            if (member.CooldownCountedTick != context.TickCount && member.FireCooldown > 0)
            {
                member.FireCooldown--;
            }

            // The reload finishes on the call that brings the counter to zero. For example,
            // ReloadTicks 1 becomes 0 and the clip refills to RoundsPerClip.
            if (member.ReloadTicks > 0 && --member.ReloadTicks == 0)
            {
                member.AmmoInClip = roundsPerClip;
            }
        }

        AiCombatCommand combat = brain.Combat;
        // An instant reload order fills the clip, cancels any timed reload, and gives up firing
        // this tick.
        if (mounted is null && member is not null && combat.ReloadWeaponDirectly && member.AmmoInClip < roundsPerClip)
        {
            member.AmmoInClip = roundsPerClip;
            member.ReloadTicks = 0;
            return false;
        }

        if (mounted is null && member is not null && combat.PressReload && member.ReloadTicks == 0 &&
            member.AmmoInClip < roundsPerClip)
        {
            // Starts only when no reload is running and the clip is short. The length is in
            // 30-per-second ticks and is at least 1, so a 2.5 s reload gives 75 and a zero reload
            // time gives 1.
            member.ReloadTicks = Math.Max(1, (int)(weapon.ReloadTimeSeconds * 30f));
            return false;
        }

        // A mounted gun always counts as fresh. A held gun counts only when the body is firing and
        // the combat state did not change this tick.
        bool fresh = mounted is not null || !brain.CombatStateChangedThisTick && brain.Body.IsFiring;
        // Any call without a fresh pull resets the per-pull count, so the next burst starts again
        // at round 0 of the cone.
        if (!(combat.PullTrigger && fresh) && member is not null)
        {
            member.RoundsThisPull = 0;
        }

        // Mounted: cooldown spent and ammunition left. Held: cooldown spent, clip not empty and no
        // reload running.
        bool gunReady = mounted is not null
            ? mounted.FireCooldownTicks <= 0 && mounted.AmmunitionSample > 0
            : member is not null && member.FireCooldown <= 0 && member.AmmoInClip > 0 && member.ReloadTicks <= 0;
        if (!combat.PullTrigger || !fresh || !gunReady)
        {
            return false;
        }

        // Hold fire brake: no new round, kick, sound or noise while the order forbids it.
        GuardBehaviourSet? behaviours = brain.Behaviours;
        if (behaviours is not null && !behaviours.MayFire)
        {
            return false;
        }

        if (mounted is not null)
        {
            // A failed ConsumeRound leaves cooldown, counters and noise untouched.
            if (!mounted.ConsumeRound())
            {
                return false;
            }

            // The next shot waits a number of ticks derived from the weapon's rounds per minute;
            // the held branch below does the same.
            mounted.FireCooldownTicks = GunTiming.TicksPerRound(weapon.RoundsPerMinute);
            mounted.RecordShot(true, 0f, 0f);
        }
        else
        {
            member!.AmmoInClip--;
            member.FireCooldown = GunTiming.TicksPerRound(weapon.RoundsPerMinute);
        }

        RoundsFired++;
        if (member is not null && mounted is null)
        {
            member.FiredThisTick = true;
            member.ShotSequence++;
        }

        // An explicit TurnTo point overrides the facing-based spray point.
        Vector3d target = combat.TurnTo ?? SprayTarget(brain, enemyFeet, enemyCrouching);
        Vector3d origin = mounted?.MuzzlePosition ?? SoldierContext.ViewPosition(view, brain);
        // The result is a world point, not a direction; subtracting origin gives the shot's way.
        Vector3d heading = SpreadRound(brain, mounted, weapon, member, origin, target);
        if (mounted is null)
        {
            KickThisTick = HeldGun.SampleRecoil(weapon, context.AiRandom);
        }

        // The round is queued only when rounds are marched and this view has a gun-shot task. A
        // zero-length way gives a zero normal.
        if (rounds.MarchesRounds && rounds.GunShots.TryGetValue(view, out GunShotTask? gunShot))
        {
            Vector3d way = heading - origin;
            double reach = way.Length;
            Vector3f normal = reach <= 0 ? default : new((float)(way.X / reach), (float)(way.Y / reach), (float)(way.Z / reach));
            gunShot.Queue(weapon, origin, normal, brain.HitProbability, view);
        }

        OnRound?.Invoke(origin, heading, brain.HitProbability, weapon, view);
        // The noise reaches AiDetectionRange. Its line is the shot direction scaled to
        // EffectiveRange × 4096.
        noise.NotifyGunshot(origin, weapon.AiDetectionRange, view, Line(heading - origin,
            weapon.EffectiveRange * 4096.0));
        return true;
    }

    /// <summary>
    /// Rescales way to length reach, and returns zero for a zero vector. For example, way (3,4,0)
    /// with reach 10 gives (6,8,0).
    /// </summary>
    private static Vector3f Line(Vector3d way, double reach)
    {
        double length = way.Length;
        return length <= 0 ? default : new((float)(way.X / length * reach),
            (float)(way.Y / length * reach), (float)(way.Z / length * reach));
    }

    /// <summary>The world point a fired round is sprayed at: along the soldier's facing, at the aim point's distance.</summary>
    public static Vector3d SprayTarget(Igi1HumanAi brain, Vector3d enemyFeet, bool enemyCrouching)
    {
        Vector3d aimPoint = Igi1HumanAi.AimPointOf(enemyFeet, enemyCrouching);
        Vector3d origin = brain.EyePosition();
        double dx = aimPoint.X - origin.X;
        double dy = aimPoint.Y - origin.Y;
        // Horizontal distance from eye to aim point. Below 1 the aim point itself is returned.
        double flat = Math.Sqrt(dx * dx + dy * dy);
        if (flat < 1.0)
        {
            return aimPoint;
        }

        double facing = brain.Facing;
        // Facing 0 points along +Y: with flat 100, the result is origin + (0, 100) at the aim
        // point's height.
        return new Vector3d(origin.X + -Math.Sin(facing) * flat,
            origin.Y + Math.Cos(facing) * flat, aimPoint.Z);
    }

    /// <summary>The point a round is sprayed at, spread within the weapon's cone.</summary>
    public Vector3d SpreadRound(Igi1HumanAi brain, AiStationaryGun? mounted, WeaponType weapon,
        SoldierAgent? member, Vector3d origin, Vector3d target)
    {
        static Vector3f ToFloat(Vector3d v) => new((float)v.X, (float)v.Y, (float)v.Z);
        // Range is floored at 4096, so the spread point never lies nearer than that to the origin.
        double distance = Math.Max(Vector3d.Distance(origin, target), 4096.0);
        Vector3f heading;
        if (mounted is not null)
        {
            Vector3d way = target - origin;
            heading = new Vector3f((float)(way.X / distance), (float)(way.Y / distance),
                (float)(way.Z / distance)).Normalized();
        }
        else
        {
            // Held gun: the view's local +Y axis carried through the transposed view orientation.
            heading = ToFloat(brain.ViewOrientation.Transposed().Transform(new Vector3d(0, 1, 0)));
        }

        // The index is read before the increment, so the first round of a pull uses cone round 0.
        int round = member?.RoundsThisPull ?? 0;
        if (member is not null)
        {
            member.RoundsThisPull++;
        }

        SoldierSimulation.RoundSpreadTraced?.Invoke(brain, round, heading);

        float coneAngle = GunFiring.ConeAngle(weapon, round);
        Vector3f direction = heading;
        // A zero cone leaves the heading as is and draws no random numbers, so the AiRandom
        // sequence only advances for coned rounds.
        if (coneAngle != 0.0f)
        {
            // Four samples are drawn in a fixed order for SampleCone.
            Span<float> samples = stackalloc float[4];
            samples[0] = context.AiRandom.NextSingle();
            samples[1] = context.AiRandom.NextSingle();
            samples[2] = context.AiRandom.NextSingle();
            samples[3] = context.AiRandom.NextSingle();
            (float sample, float angle) = GunFiring.SampleCone(coneAngle, samples);
            direction = GunFiring.RetailConeDirection(heading, sample, angle);
        }

        return new(origin.X + direction.X * distance, origin.Y + direction.Y * distance,
            origin.Z + direction.Z * distance);
    }

    /// <summary>Throws a grenade from the hand towards the target aim point with a random flight and fuse time.</summary>
    public void ThrowAiGrenade(Igi1HumanAi brain, Vector3d hand, GrenadeSimulation grenades, Matrix3f orientation)
    {
        AiCombatParameters? parameters = brain.CombatParameters;
        // Without combat parameters no grenade is thrown.
        if (parameters is null)
        {
            return;
        }

        // Flight seconds: the minimum plus a random share of the random part.
        float flyTime = (float)(context.AiRandom.NextDouble() * parameters.GrenadeRandomFlyTimeSeconds) +
            parameters.GrenadeMinimumFlyTimeSeconds;
        // The random part is turned from seconds into 30-per-second ticks; the minimum is added as
        // it stands.
        int fuse = (int)(context.AiRandom.NextDouble() * parameters.GrenadeRandomExplodeTimeSeconds * 30.0 +
            parameters.GrenadeMinimumExplodeTimeSeconds);
        Vector3d target = brain.TargetAimPoint;
        float ticks = flyTime * 30f;
        // Each axis covers 1.1 times the hand-to-target offset over flyTime × 30 ticks, and the
        // vertical speed also gains ticks × ThrowLift. For example, 1 s gives 30 ticks and an X
        // offset of 300 gives 11 per tick.
        Vector3f velocity = new(
            (float)((target.X - hand.X) * ThrowAhead / ticks),
            (float)((target.Y - hand.Y) * ThrowAhead / ticks),
            (float)((target.Z - hand.Z) * ThrowAhead / ticks + ticks * ThrowLift));
        // 120 minus the fuse, not below 0. A fuse of 90 gives 30, and a fuse over 120 gives 0.
        int requestedElapsed = Math.Max(0, 120 - fuse);
        grenades.SpawnWithVelocity(hand, velocity, GrenadeExplosionType.Normal, requestedElapsed, null,
            null, null, AimThrowFrame(orientation, target - hand));
    }

    /// <summary>The orientation turned about its first axis towards the direction of a throw.</summary>
    internal static Matrix3f AimThrowFrame(Matrix3f m, Vector3d delta)
    {
        // The throw's components along the frame's second and third axes, then the frame turned
        // about its first axis by the angle between them.
        double flat = m.M22 * delta.Y + m.M32 * delta.Z + m.M12 * delta.X;
        double up = m.M23 * delta.Y + m.M33 * delta.Z + m.M13 * delta.X;
        float swing = 0f;
        // A zero length leaves swing at 0 and returns the frame unchanged.
        double length = Math.Sqrt(flat * flat + up * up);
        if (length != 0.0)
        {
            double turn = Math.Acos(flat / length);
            // Acos gives 0 to π; the sign of up picks the side. For example, flat 0 and up
            // positive give π/2.
            swing = (float)(up / length >= 0.0 ? turn : -turn);
        }

        float cos = (float)Math.Cos(swing);
        float sin = (float)Math.Sin(swing);
        // In each row the first entry is kept and the second and third are rotated by swing.
        return new(m.M11, m.M12 * cos + m.M13 * sin, m.M13 * cos - m.M12 * sin,
            m.M21, m.M22 * cos + m.M23 * sin, m.M23 * cos - m.M22 * sin,
            m.M31, m.M32 * cos + m.M33 * sin, m.M33 * cos - m.M32 * sin);
    }
}
