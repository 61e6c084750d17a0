namespace GarnoVik.Game.Igi1.Ai;

using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Igi1.Weapons;
using GarnoVik.Game.Weapons;

/// <summary>The AI soldiers' rounds and grenades. This type decides when a combatant squeezes the
/// trigger and how his shot spreads, using the same <see cref="GunFiring"/> cone draw as the player's
/// gun. It debits his magazine, fires his gun and tells the world of the shot.
///
/// Owns the per-tick <see cref="KickThisTick"/> and <see cref="RoundsFired"/>.</summary>
internal sealed class SoldierWeaponFire
{
    private readonly SoldierContext _context;
    private readonly SoldierGunShotRounds _rounds;
    private readonly SoldierNoiseBroadcaster _noise;
    private const double ThrowAhead = 1.1;
    private const double ThrowLift = 22.300444444444445;

    public SoldierWeaponFire(SoldierContext context, SoldierGunShotRounds rounds, SoldierNoiseBroadcaster noise)
    {
        _context = context;
        _rounds = rounds;
        _noise = noise;
    }

    /// <summary>
    ///  The camera pitch + yaw recoil that a soldier's own held-gun round drew this tick.
    /// </summary>
    public (float Pitch, float Yaw) KickThisTick { get; set; }

    /// <summary>Rounds <see cref="FireIfAsked"/> fired.</summary>
    public int RoundsFired { get; set; }

    /// <summary>Fired for every AI round.</summary>
    public SoldierSimulation.SoldierRound? OnRound { get; set; }

    /// <summary>The magazine a soldier's combat choices read: the emplacement's ammunition and weapon
    /// when he mans a gun, else his own held weapon's.</summary>
    public static AiCombatWeaponState CombatWeaponState(Igi1HumanAi brain, SoldierAgent held)
    {
        var mounted = brain.MountedGun;
        if (mounted?.Weapon is { } gun)
            return new AiCombatWeaponState(mounted.AmmunitionSample, gun.RoundsPerClip, gun.MaximumRoundsPerBurst, gun.Category);
        // With no held weapon type the clip size and burst are zero and the category falls back to
        // Rifle.
        return new AiCombatWeaponState(held.AmmoInClip, held.WeaponType?.RoundsPerClip ?? 0, held.WeaponType?.MaximumRoundsPerBurst ?? 0, held.WeaponType?.Category ?? WeaponCategory.Rifle);
    }

    /// <summary>Where her spray lands. Her own eye is pushed along the yaw she faces by the horizontal
    /// distance to his aim point, at the aim point's height. When she is nearly on him, the aim point
    /// itself is used.</summary>
    public static Vector3d SprayTarget(Igi1HumanAi brain, Vector3d enemyFeet, bool enemyCrouching)
    {
        var aim = Igi1HumanAi.AimPointOf(enemyFeet, enemyCrouching);
        var eye = brain.EyePosition();
        var toX = aim.X - eye.X;
        var toY = aim.Y - eye.Y;
        var horizontal = Math.Sqrt((toX * toX) + (toY * toY));
        // Below one unit of horizontal distance the facing-based push would barely move off the
        // eye, so the aim point is used directly.
        if (horizontal < 1)
            return aim;
        return new Vector3d(
            eye.X + (-Math.Sin(brain.Facing) * horizontal),
            eye.Y + (Math.Cos(brain.Facing) * horizontal),
            aim.Z);
    }

    /// <summary>
    ///  Pulls one round if the brain asked for it. It counts down the gun's cadence and reload, and refills
    ///  the magazine or starts its reload when asked. It then spends a round (from the emplacement for a
    ///  mounted body, else from the soldier's magazine), spreads it, queues it and tells the world of the
    ///  shot. Returns whether a round was fired.
    /// </summary>
    public bool FireIfAsked(SoldierView view, Igi1HumanAi brain, Vector3d enemyFeet, bool enemyCrouching)
    {
        var member = _context.FindAgent(view);
        // A static body carries no magazine of its own. Its ammunition rides in the emplacement,
        // so a round is taken from there instead.
        var mounted = brain.MountedGun;
        var weapon = mounted?.Weapon ?? member?.WeaponType;
        if (weapon is null)
            return false;

        if (mounted is not null)
        {
            if (mounted.FireCooldownTicks > 0)
                mounted.FireCooldownTicks--;
        }
        else if (member is not null)
        {
            if (member.FireCooldown > 0)
                member.FireCooldown--;
            // The magazine refills only on the tick the reload counter reaches zero; a counter
            // already at zero never refills here.
            if (member.ReloadTicks > 0 && --member.ReloadTicks == 0)
                member.AmmoInClip = weapon.RoundsPerClip;
        }

        var combat = brain.Combat;
        // A direct reload forces the round count to the magazine size at once, not on a timer.
        // This is the armed soldier's branch: a mounted body reloads through the emplacement.
        if (mounted is null && member is not null && combat.ReloadWeaponDirectly && member.AmmoInClip < weapon.RoundsPerClip)
        {
            member.AmmoInClip = weapon.RoundsPerClip;
            member.ReloadTicks = 0;
            // The tick spent on a direct reload fires no round.
            return false;
        }

        // A pressed reload starts a partly spent magazine's reload timer. This applies to armed soldiers only.
        if (mounted is null && member is not null && combat.PressReload && member.ReloadTicks == 0 && member.AmmoInClip < weapon.RoundsPerClip)
        {
            // The reload time in 30 Hz ticks; the magazine goes back in when it runs out.
            member.ReloadTicks = Math.Max(1, (int)(weapon.ReloadTimeSeconds * 30f));
            // Starting a reload takes the whole tick; no round follows it.
            return false;
        }

        // A mounted gun fires on any pull. A held gun fires only while the body is firing and the
        // combat state did not change this tick.
        var drawing = mounted is not null
            || (!brain.CombatStateChangedThisTick && brain.Body.IsFiring);
        // Any tick without a live pull restarts the per-pull round count, so the next pull's cone
        // starts from its first round.
        if (!(combat.PullTrigger && drawing) && member is not null)
            member.RoundsThisPull = 0;
        var blocked = mounted is not null
            ? mounted.FireCooldownTicks > 0 || mounted.AmmunitionSample <= 0
            : member is null || member.FireCooldown > 0 || member.AmmoInClip <= 0 || member.ReloadTicks > 0;

        if (!combat.PullTrigger || !drawing || blocked)
            return false;

        if (mounted is not null)
        {
            // The emplacement's own check can still refuse the round after the sample count
            // passed.
            if (!mounted.ConsumeRound())
                return false;
            mounted.FireCooldownTicks = GunTiming.TicksPerRound(weapon.RoundsPerMinute);
            mounted.RecordShot(lethal: true, 0, 0);
        }
        else
        {
            // Not null here: a null member is counted as blocked above when no gun is mounted.
            member!.AmmoInClip--;
            member.FireCooldown = GunTiming.TicksPerRound(weapon.RoundsPerMinute);
        }

        RoundsFired++;
        if (member is not null && mounted is null)
        {
            member.FiredThisTick = true;
            member.ShotSequence++;
        }
        var eye = mounted?.MuzzlePosition ?? SoldierContext.ViewPosition(view, brain);
        // An explicit turn target from the combat state overrides the spray point.
        var target = brain.Combat.TurnTo ?? SprayTarget(brain, enemyFeet, enemyCrouching);
        var endpoint = SpreadRound(brain, mounted, weapon, member, eye, target);
        // A held gun kicks with its own recoil draw.
        if (mounted is null)
            KickThisTick = HeldGun.SampleRecoil(weapon, _context.AiRandom);
        // Rounds are only queued for flight when the round task marches them and this view has a
        // shot task; the event and noise below happen either way.
        if (_rounds.MarchesRounds && _rounds.GunShots.TryGetValue(view, out var task))
        {
            var way = endpoint - eye;
            var length = way.Length;
            // A zero-length path queues a zero travel vector instead of dividing by zero.
            var travel = length > 0
                ? new Vector3f((float)(way.X / length), (float)(way.Y / length), (float)(way.Z / length))
                : new Vector3f();
            task.Queue(weapon, eye, travel, brain.HitProbability, view);
        }
        OnRound?.Invoke(eye, endpoint, brain.HitProbability, weapon, view);
        _noise.NotifyGunshot(
            eye,
            weapon.AiDetectionRange,
            view,
            Line(endpoint - eye, weapon.EffectiveRange * 4096));
        return true;
    }

    /// <summary>A unit ray along <paramref name="way"/> scaled to <paramref name="reach"/>.</summary>
    private static Vector3f Line(Vector3d way, double reach)
    {
        var length = way.Length;
        return length > 0
            ? new Vector3f((float)(way.X / length * reach), (float)(way.Y / length * reach), (float)(way.Z / length * reach))
            : default;
    }

    /// <summary>
    /// A fired round's endpoint: a line from <paramref name="origin"/> at least 4096 units long. A mounted
    /// gun's line runs towards <paramref name="target"/>; a held gun's line runs along the view's forward
    /// axis. When the weapon's cone for this round of the pull is open, the line is turned off its axis
    /// by the cone draw.
    /// </summary>
    public Vector3d SpreadRound(Igi1HumanAi brain, AiStationaryGun? mounted, WeaponType weapon, SoldierAgent? member, Vector3d origin, Vector3d target)
    {
        static Vector3f ToFloat(Vector3d v) => new((float)v.X, (float)v.Y, (float)v.Z);

        var toward = Vector3d.Distance(origin, target);
        // The line is at least 4096 units long, so a close target still gives a long line.
        toward = Math.Max(toward, 4096);
        Vector3f forward, right, up;
        if (mounted is not null)
        {
            var way = target - origin;
            forward = new Vector3f((float)(way.X / toward), (float)(way.Y / toward), (float)(way.Z / toward)).Normalized();
            right = Vector3f.Cross(forward, new Vector3f(0, 0, 1));
            up = Vector3f.Cross(right.Normalized(), forward);
            // This result is discarded, so right stays unnormalised.
            right.Normalized();
        }
        else
        {
            // The transposed view orientation maps local axes to world: local Y is forward, X is
            // right and Z is up.
            var basis = brain.ViewOrientation.Transposed();
            forward = ToFloat(basis.Transform(new Vector3d(0, 1, 0)));
            right = ToFloat(basis.Transform(new Vector3d(1, 0, 0)));
            up = ToFloat(basis.Transform(new Vector3d(0, 0, 1)));
        }
        // The index is read before the increment, so the first round of a pull uses cone index 0.
        var index = member?.RoundsThisPull ?? 0;
        if (member is not null)
            member.RoundsThisPull++;
        SoldierSimulation.RoundSpreadTraced?.Invoke(brain, index, forward);
        var cone = GunFiring.ConeAngle(weapon, index);
        var endpoint = forward;
        if (cone != 0)
        {
            // Four random draws are taken only when the cone is open, so a closed cone leaves the
            // AI random sequence untouched.
            ReadOnlySpan<float> draw = [_context.AiRandom.NextSingle(), _context.AiRandom.NextSingle(), _context.AiRandom.NextSingle(), _context.AiRandom.NextSingle()];
            var (pitchOffset, headingOffset) = GunFiring.SampleCone(cone, draw);
            endpoint = GunFiring.RetailConeDirection(forward, pitchOffset, headingOffset);
        }
        return new Vector3d(origin.X + (endpoint.X * toward), origin.Y + (endpoint.Y * toward), origin.Z + (endpoint.Z * toward));
    }

    /// <summary>
    ///  Throws her grenade at her target's aim point. The flight time and fuse are drawn at random from her
    ///  combat parameters, and the velocity carries the grenade there with a lift against its fall.
    /// </summary>
    public void ThrowAiGrenade(Igi1HumanAi brain, Vector3d hand, GrenadeSimulation grenades)
    {
        var parameters = brain.CombatParameters;
        if (parameters is null)
            return;

        // Two random draws: seconds of flight, then frames of fuse.
        var flySeconds = ((float)(_context.AiRandom.NextDouble() * parameters.GrenadeRandomFlyTimeSeconds)) + parameters.GrenadeMinimumFlyTimeSeconds;
        // The random part of the fuse is scaled to 30 Hz frames, but the minimum is added
        // unscaled.
        var explodeAfter = (int)((_context.AiRandom.NextDouble() * parameters.GrenadeRandomExplodeTimeSeconds * 30) + parameters.GrenadeMinimumExplodeTimeSeconds);
        var throwTarget = brain.TargetAimPoint;
        // Flight time in 30 Hz frames; a zero total flight time divides by zero below.
        var distanceFrames = flySeconds * 30;
        var velocity = new Vector3f(
            (float)(((throwTarget.X - hand.X) * ThrowAhead) / distanceFrames),
            (float)(((throwTarget.Y - hand.Y) * ThrowAhead) / distanceFrames),
            (float)(((throwTarget.Z - hand.Z) * ThrowAhead / distanceFrames) + (distanceFrames * ThrowLift)));

        // The spawn delay is 120 minus the fuse draw, clamped at zero, so a fuse of 120 frames or
        // more spawns with no delay.
        var delay = Math.Max(0, 120 - explodeAfter);
        grenades.SpawnWithVelocity(hand, velocity, GrenadeExplosionType.Normal, delay);
    }
}

public enum AiAimMode
{
    /// <summary>
    /// Minus one marks no mode; the other values start at zero.
    /// </summary>
    None = -1,
    Aiming = 0,
    Reloading = 1,
    Crowded = 2,
}

public enum AiEvasiveAction
{
    None = -1,
    LieDown = 0,
    RollLeft = 1,
    RollRight = 2,
}

public enum AiCombatArm
{
    None,
    Guard,
    Patrol,
    Rpg,
    Gunner,
    NamedCharacter,
}

public enum AiCombatChannel
{
    Stand = 0,
    Kneel = 1,
    LieDown = 2,
    PlayAnimation = 3,
    PlayAnimationAlternate = 4,
    Run = 5,
    Fire = 6,
    /// <summary>
    /// Value 7 is kept so the later channels keep their numbers.
    /// </summary>
    Unread7 = 7,
    ThrowGrenade = 8,
    CloseCombat = 9,
}

/// <summary>
/// Values are powers of two, so filters combine bitwise.
/// </summary>
[Flags]
public enum AiEventFilter
{
    None = 0,
    InView = 1,
    InRange = 2,
    SubjectIsHuman = 4,
    SubjectAlive = 8,
    SubjectDead = 16,
    SameSide = 32,
    OtherSide = 64,
}

/// <summary>
///  The commands the patrol's decision chain picks between.
/// </summary>
public enum AiPatrolAction
{
    Reload = 0,
    ThrowGrenade = 1,
    Fire = 2,
    CloseCombat = 3,
    RePosition = 4,
    Follow = 5,
    LookForTarget = 6,
    End = 7,
}

[Flags]
public enum AiRollSpace
{
    None = 0,
    Left = 1,
    Right = 2,
}

public enum AiSoldierActivity
{
    Idle,
    Patrolling,
    Engaging,
    FiringAtTask,
    Panicking,
    FallenFlat,
    Stunned,
    Dead,
}

public enum AiStanceChannel
{
    Standing,
    Kneeling,
    Prone,
    AnimationPlaying,
    Mounted,
}

public enum AiMovementOutcome
{
    WaypointReached,
    Travelling,
    Arrived,
}

public enum AiCombatPhase
{
    Stand = 0,
    Fire = 1,
    Reload = 2,
    Ended = 3,
}
