using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using SharedExplosionHit = FentaTec.Game.Weapons.ExplosionHit;
namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// What a hit on a soldier does: the wounds, the recoil from them, the death,
/// and the gun a death drops.
/// Every way of being hit — a round, a punch, a blast — runs through the same
/// body and ends at the same <see cref="Die"/>.
/// </summary>
internal sealed class SoldierDamage
{
    /// <summary>
    /// The script's knife stab (<c>stab_01</c>) — the noise of a soldier taken by
    /// surprise, sounded at the victim's position.
    /// </summary>
    private const string KnifeStabSound = "stab_01";
    private readonly SoldierContext _context;
    private readonly SoldierFootsteps _footsteps;
    private readonly System.Action<string, Vector3d, System.Func<Vector3d>> _scriptSound;
    private readonly System.Collections.Generic.Dictionary<SoldierView, HumanRecoil> _recoil = new();
    private readonly System.Collections.Generic.Dictionary<SoldierView, int> _hitQuietUntil = new();
    // A killing round's death, run later in the tick by TryDieOfPendingRound.
    private readonly System.Collections.Generic.Dictionary<SoldierView, PendingDeath> _pendingDeaths = new();

    public SoldierDamage(SoldierContext context, SoldierFootsteps footsteps,
        System.Action<string, Vector3d, System.Func<Vector3d>> scriptSound)
    {
        _context = context;
        _footsteps = footsteps;
        _scriptSound = scriptSound;
    }

    /// <summary>Seam for what a body's fall does to the world.</summary>
    public System.Action<SoldierFall>? BodyFell { get; set; }

    /// <summary>The death report, raised by <see cref="Die"/> at the body's position unless the death is silent.</summary>
    public System.Action<Vector3d>? DeathSound { get; set; }

    /// <summary>
    /// Bodies whose death report is not raised by <see cref="Die"/>.
    /// </summary>
    public System.Collections.Generic.HashSet<SoldierView> SilentDeaths { get; } = new();

    /// <summary>A death that drops the weapon it ran with, sent as the kind of gun, where it lies, how it is turned and the velocity it is thrown at.</summary>
    public System.Action<WeaponType, Vector3d, Matrix3f, Vector3d>? WeaponDrop { get; set; }

    /// <summary>
    /// Listeners told of each strike on a body.
    /// </summary>
    public System.Collections.Generic.List<System.Action<SoldierStrike>> Struck { get; } = new();

    /// <summary>Bodies that have already let go of their gun.</summary>
    public System.Collections.Generic.HashSet<SoldierView> LetGoOfGun { get; } = new();

    /// <summary>
    /// Calls every <see cref="Struck"/> listener with the strike, each contained so
    /// that one failing listener does not stop the rest.
    /// </summary>
    private void TellStruck(SoldierStrike strike)
    {
        for (int i = 0; i < Struck.Count; i++)
            Contained.Run(_context.Logger, "Soldier", "A Struck listener", (Struck[i], strike), t =>
            {
                t.Item1(t.Item2);
            });
    }

    /// <summary>
    /// Drops the gun a body carries, once: where it lies, turned as the hand holds it, and thrown away from the body.
    /// </summary>
    public void DropGun(SoldierView view, Vector3d position, Vector3d away)
    {
        System.ArgumentNullException.ThrowIfNull(view);
        // Who is carrying no weapon drops nothing, and neither does a
        // body that already let go of the one it carried.
        if (_context.FindAgent(view) is { } carrying && carrying.CarriedWeaponType is { } carried
            && LetGoOfGun.Add(view))
        {
            BonePose pose = view.UnrotatedPose();
            // Bone 22 is turned only when the pose has that many bones; a shorter skeleton falls
            // back to the body's own orientation. DropGun and Die read the same bone, so a gun
            // dropped either way is turned alike.
            Matrix3f rest = pose.BoneCount > 22 ? view.Orientation * pose.Rotations[22] : view.Orientation;
            // DropGun throws only by the away direction, with no carried velocity. Die instead
            // passes the fall's travel as the carried part.
            WeaponDrop?.Invoke(carried, position, rest, DropVelocity(default, away));
        }
    }

    /// <summary>
    /// Plays a hit grunt: the sound prefix, the number of variants, and where.
    /// </summary>
    public System.Action<string, int, Vector3d>? HitSound { get; set; }

    /// <summary>
    /// The quiet interval, in ticks, each body keeps between grunts.
    /// </summary>
    public System.Func<int>? HitCooldown { get; set; }

    /// <summary>
    /// Sprays blood from a hit: the struck body, the hit position and the round's direction of travel.
    /// </summary>
    public System.Action<object, Vector3d, Vector3f>? BloodSpray { get; set; }

    /// <summary>The weapon a body drops: the one it carried.</summary>
    public static WeaponType WeaponForDrop(WeaponType carriedWeaponType, WeaponType _renderedWeaponType) => carriedWeaponType;

    /// <summary>
    /// How the gun is thrown: the carried velocity plus a fixed horizontal push along the travel and a little hop.
    /// </summary>
    /// <remarks>
    /// No horizontal travel gives no push, only the hop.
    /// </remarks>
    public static Vector3d DropVelocity(Vector3d carried, Vector3d travel)
    {
        var path = new Vector3d(travel.X, travel.Y, 0);
        double length = path.Length;
        // The push is always 81.92 long, whatever the travel's length. For example, travel (3, 4,
        // 9) gives path length 5 and a push of (49.152, 65.536, 0). The Z of the travel is
        // dropped, so a shot straight down gives no push.
        Vector3d thrown = length <= 1e-6 ? default : path * (81.92 / length);
        // The hop of 40.96 is added even when there is no push, so a dropped gun always leaves the
        // ground upward.
        return carried + thrown + new Vector3d(0, 0, 40.96);
    }

    /// <summary>Forgets everything the per-tick pass kept per body — what the next level opens on.</summary>
    public void ClearForLevel()
    {
        // Recoil and hit quiet are kept across levels. Only a load clears them, through
        // ClearForLoad.
        _pendingDeaths.Clear();
        SilentDeaths.Clear();
        LetGoOfGun.Clear();
    }

    /// <summary>Forgets what every body kept between ticks (recoil, hit quiet) as well as the per-level records.</summary>
    public void ClearForLoad()
    {
        ClearForLevel();
        _recoil.Clear();
        _hitQuietUntil.Clear();
    }


    // -------------------------------------------------------------------------
    // Death — animation choice, placement, body cleanup.
    // -------------------------------------------------------------------------
    /// <summary>
    /// Kills a body: chooses the death animation (turning toward the shot where the class does),
    /// places and kills the view, tells the brain, reports the death, and hands on the fall and any dropped gun.
    /// </summary>
    public void Die(SoldierView view, HumanHit hit, Vector3d origin, Vector3d end,
        WeaponCategory category, SoldierDeathMode mode)
    {
        // The body's orientation must be read before the death turn writes it.
        Matrix3f rotation = view.Orientation;
        // This is read before PlaceAt rewrites the orientation. Read afterwards, it would give the
        // death heading instead of the facing the shot met.
        var carry = new Vector3f(rotation.M12, rotation.M22, rotation.M32); // the body's own forward: the rotation's second column
        HumanSoldierClass @class = view.Soldier.Class;
        _context.Brains.TryGetValue(view, out Igi1HumanAi? brain);
        // A scripted death animation, or -1 for none.
        int scripted = brain?.DeathAnimationOverride ?? -1;
        var shot = new Vector3d(end.X - origin.X, end.Y - origin.Y, end.Z - origin.Z);
        // The facing the shot arrived with.
        float before = brain?.Facing ?? System.MathF.Atan2(rotation.M21, rotation.M11);
        float heading = before;
        int clip;
        if (brain?.Body.PostureDeathAnimation is { } animation)
        {
            clip = animation; // the posture chose the death
        }
        else
        {
            // Without a scripted death, a class that turns to the shot
            // turns the body's heading toward it.
            bool turn = true;
            // A scripted death never turns the body. In that case turn stays true, and the heading
            // stays at the facing from before.
            if (scripted == -1 && @class.TurnsToTheShot(mode))
            {
                turn = SoldierDeath.TurnToTheShot(shot, carry, ref heading);
            }

            // A scripted death alternates its variant; otherwise it is drawn at random.
            int variant = scripted == -1 ? (int)_context.AiRandom.NextBounded(2u) : _deathsSoFar++ & 1;
            clip = @class.ChooseDeathAnimation(mode, hit.Zone, turn, variant, scripted);
        }

        // How far the death clip's fall lowers the body, solved against the
        // world from where the body stood.
        var lowered = default(Vector3d);
        // When there is no clip, no matching animation or no ray cast, the lowering stays zero.
        if (clip >= 0
            && view.Bones.Set.TryGet(clip, out BoneAnimation drawn)
            && _context.Cast is { } cast)
        {
            lowered = SoldierDeathFall.Solve(drawn, _context.FindAgent(view)?.OriginBeforeTick ?? SoldierContext.OccupantOrigin(view), heading,
                (from, to) =>
                {
                    WorldRayHit ray;
                    // A ray that misses gives a default SoldierDeathRay, which means no hit.
                    return cast(from, to, out ray) ? new SoldierDeathRay(true, ray.Position, Vector3d.Distance(from, ray.Position)) : default;
                });
        }

        // The gun the body drops is read before the death clears the agent;
        // one it already let go of is not dropped a second time.
        SoldierAgent? departing = _context.FindAgent(view);
        // The LetGoOfGun.Count check only skips the lookup when the set is empty; the outcome is
        // the same as Contains alone. A body with no agent drops nothing here.
        WeaponType? droppedWeapon = departing is null || LetGoOfGun.Count > 0 && LetGoOfGun.Contains(view)
            ? null : WeaponForDrop(departing.CarriedWeaponType, departing.WeaponType);
        // By default the gun lies where the body stands, turned as the body is.
        Vector3d weaponPosition = view.Position;
        Matrix3f weaponOrientation = view.Orientation;
        if (droppedWeapon is not null && departing != null)
        {
            // The gun is placed by the origin before the tick, not the current position, so
            // movement in this tick does not carry the gun with it.
            weaponPosition = departing.OriginBeforeTick + departing.GunOffset; // where the hand holds it
            BonePose hand = view.UnrotatedPose();
            if (hand.BoneCount > 22)
            {
                weaponOrientation = view.Orientation * hand.Rotations[22]; // turned as the wrist is
            }
        }

        // Only the heading is kept. Any pitch or roll of the body is dropped.
        view.PlaceAt(view.Position, Matrix3f.FromEngineEulerAngles(0f, 0f, heading));
        // The body is killed on the chosen clip.
        view.Kill(clip);
        // The brain is told how far the fall lowered the body and which way it faces.
        brain?.Kill(lowered, heading);
        // Killed soldiers report their own death; a silent death stays quiet.
        if (!SilentDeaths.Contains(view))
        {
            DeathSound?.Invoke(view.Position);
        }

        // The footstep remembers where the soldier last stood; kept past the
        // death it would measure the collapse against its last step.
        _footsteps.Forget(view);

        // Only a body with an agent leaves a fall and a dropped gun behind.
        if (_context.FindAgent(view) is not null)
        {
            // The fall lands on the ground under the body, raised by the
            // clip's root sample.
            var lost = view.RootMotion();
            double floor = _context.SnapToGround(view.Position.X, view.Position.Y, view.Position.Z);
            var landAt = new Vector3d(view.Position.X, view.Position.Y, floor + view.RootSample.Z);
            // The root-motion travel, turned by the heading the body had before the death turn.
            Vector3d fallen = SoldierDeathFall.RotateAboutZ(new Vector3d(lost.X, lost.Y, lost.Z), before);
            BodyFell?.Invoke(new SoldierFall(view, landAt, hit.Bone, shot, category, fallen, droppedWeapon is not null,
                rotation, hit.Position));
            // The gun is sent where the hand held it, thrown along the fall and the shot.
            if (droppedWeapon is { } release)
            {
                SoldierSimulation.WeaponDropTraced?.Invoke(view.Soldier.Id, weaponPosition, view.Position, view.RootSample.Z);
                // The fall's travel acts as the carried velocity, and the push runs along the
                // shot's horizontal direction.
                WeaponDrop?.Invoke(release, weaponPosition, weaponOrientation, DropVelocity(fallen, shot));
            }
        }
    }


    /// <summary>A killing round's death waiting for later in the tick: the hit, the shot, and the category to die by.</summary>
    private readonly record struct PendingDeath(HumanHit Hit, Vector3d Origin, Vector3d End, WeaponCategory Category);

    /// <summary>
    /// Runs the death a killing round left pending for this body, if any; true when it did.
    /// </summary>
    public bool TryDieOfPendingRound(SoldierView view)
    {
        // Remove both reads and clears the entry, so a pending death runs at most once.
        if (!_pendingDeaths.Remove(view, out PendingDeath pending))
        {
            return false;
        }

        Die(view, pending.Hit, pending.Origin, pending.End, pending.Category,
            SoldierDeath.ModeFor(pending.Category));
        return true;
    }

    /// <summary>
    /// A round struck one of the level's soldiers: the blood, the per-spot damage,
    /// the listeners, the brain's damage record, and either a pending death or a
    /// hit reaction.
    /// </summary>
    /// <remarks>
    /// <paramref name="damageFactor"/> scales the damage the struck zone takes;
    /// <paramref name="weapon"/> gives the category the death is chosen by.
    /// </remarks>
    public void StrikeWithRound(SoldierView struck, in HumanHit hit, Vector3d origin, Vector3d end,
        WeaponType weapon, float damageFactor, SoldierView? shooter)
    {
        System.ArgumentNullException.ThrowIfNull(struck);
        System.ArgumentNullException.ThrowIfNull(weapon);
        HumanHealth body = _context.HealthOf(struck);
        // Blood sprays along the round at the moment it hits.
        if (BloodSpray is { } spray)
        {
            Vector3d travel = end - origin;
            double length = travel.Length;
            spray(struck, hit.Position, length <= 1e-6 ? default : new Vector3f((float)(travel.X / length), (float)(travel.Y / length), (float)(travel.Z / length)));
        }
        // An invulnerable body is still hit; only the damage is skipped.
        Igi1HumanAi? victimBrain = _context.Brains.TryGetValue(struck, out Igi1HumanAi? dm) ? dm : null;
        bool noDamage = victimBrain?.IsInvulnerable ?? false;
        // A dead body still bleeds, because the blood spray comes before this check. It takes no
        // further damage, listeners or logging.
        if (body.IsDead)
        {
            return;
        }
        if (!noDamage)
        {
            float dealt = body.Apply(hit.Zone, damageFactor, victimBrain?.IsInstantDeathDisabled ?? false);
            if (Struck.Count > 0)
            {
                TellStruck(new SoldierStrike(struck, hit, origin, end, weapon.Category, dealt, body.IsDead));
            }
            victimBrain?.ReceiveDamage(origin, shooter?.Soldier.Id ?? -1);
            if (body.IsDead)
            {
                // The death runs later in the tick, through TryDieOfPendingRound.
                _pendingDeaths[struck] = new PendingDeath(hit, origin, end, weapon.Category);
            }
            else
            {
                ReactToHit(struck, victimBrain, hit.Zone, dealt, explosionHit: false);
            }
        }
        // An invulnerable body still reaches the trace and the log, with its damage unchanged.
        SoldierSimulation.DamageTraced?.Invoke(struck.Soldier.Id, hit.Zone, hit.Bone, damageFactor, body.Damage, body.MaximumHealth);
        _context.Logger.Information("Soldier.Damage",
            $"port zone={hit.Zone} ({HumanDamage.ZoneName(hit.Zone)}) bone={hit.Bone} " +
            $"dmgFactor={damageFactor:0.000} invuln={(noDamage ? 1 : 0)} " +
            $"instDeathDisabled={((victimBrain?.IsInstantDeathDisabled ?? false) ? 1 : 0)} " +
            $"accum={body.Damage:0.000} max={body.MaximumHealth:0.000} " +
            $"dead={(body.IsDead ? 1 : 0)}");
    }


    /// <summary>
    /// A weapon hit struck a soldier: the blood, the per-spot damage, the shooter's credit,
    /// and the death or the hit reaction.
    /// </summary>
    public void TakeRound(SoldierView struckView, Igi1WeaponHit round)
    {
        HumanHealth body = _context.HealthOf(struckView);
        var hit = round.Hit;
        // An invulnerable body takes no damage and sheds no blood.
        _context.Brains.TryGetValue(struckView, out Igi1HumanAi? brain);
        bool noDamage = brain?.IsInvulnerable ?? false;
        // A knife on a body with no combat record kills outright.
        float factor = round.Category == WeaponCategory.Knife && brain is { HasCombatRecord: false }
            ? 1000f : round.DamageFactor;
        if (!noDamage)
        {
            if (BloodSpray is { } spray)
            {
                // Zero when the round has no travel.
                Vector3d travel = round.End - round.Origin;
                double length = travel.Length;
                spray(struckView, hit.Position, length <= 1e-6 ? default : new Vector3f((float)(travel.X / length), (float)(travel.Y / length), (float)(travel.Z / length)));
            }
            // A dead body still bleeds, but takes no further damage, credit or death.
            if (body.IsDead) return;
            if (_context.PuppetsOnly)
            {
                // Zone 16 is what the credit counts as a head hit.
                round.Credit?.Hit(head: hit.Zone == 16);
                // Puppets credit the hit but take no damage.
                return;
            }
            float dealt = body.Apply(hit.Zone, factor, brain?.IsInstantDeathDisabled ?? false);
            round.Credit?.Hit(head: hit.Zone == 16);
            if (Struck.Count > 0)
            {
                TellStruck(new SoldierStrike(struckView, hit, round.Origin, round.End, round.Category,
                    dealt, body.IsDead));
            }
            if (body.IsDead)
            {
                // The brain records the killing round before the death.
                brain?.ReceiveDamage(round.Origin, round.Shooter?.Soldier.Id ?? -1);
                round.Credit?.Killed(head: hit.Zone == 16);
                Die(struckView, hit, round.Origin, round.End, round.Category,
                    SoldierDeath.ModeFor(round.Category));
            }
            else
            {
                ReactToHit(struckView, brain, hit.Zone, dealt, explosionHit: false);
                // A knife that does not kill sounds the script's stab at the
                // victim's own spot, for a class that sounds it.
                if (round.Category == WeaponCategory.Knife && struckView.Soldier.Class.SoundsKnifeStab)
                {
                    _scriptSound(KnifeStabSound, struckView.Position, () => struckView.Position);
                }
            }
        }
        // A survived or absorbed round is recorded by the brain too.
        if (!body.IsDead || noDamage)
        {
            brain?.ReceiveDamage(round.Origin, round.Shooter?.Soldier.Id ?? -1);
        }
        _context.Logger.Information("Soldier.Damage",
            $"port zone={hit.Zone} ({HumanDamage.ZoneName(hit.Zone)}) bone={hit.Bone} dmgFactor={factor:0.000} " +
            $"invuln={(noDamage ? 1 : 0)} instDeathDisabled={((brain?.IsInstantDeathDisabled ?? false) ? 1 : 0)} " +
            $"accum={body.Damage:0.000} max={body.MaximumHealth:0.000} dead={(body.IsDead ? 1 : 0)}");
    }


    /// <summary>
    /// A fighter's bare attack struck a body: the same per-spot body damage as a round,
    /// at the zone <see cref="PunchZone"/> picks from where the attacker stands.
    /// </summary>
    public void TakePunch(SoldierView struckView, SoldierView attacker, float damage)
    {
        HumanHealth body = _context.HealthOf(struckView);
        // Unlike a round, a punch on a dead body is ignored entirely.
        if (body.IsDead) return;
        // An invulnerable body takes no damage from the swing.
        Igi1HumanAi? brain = _context.Brains.TryGetValue(struckView, out Igi1HumanAi? ps) ? ps : null;
        int spot = PunchZone(struckView.Orientation, struckView.Position, attacker.Position);
        if (brain?.IsInvulnerable != true)
        {
            float dealt = body.Apply(spot, damage, brain?.IsInstantDeathDisabled ?? false);
            if (body.IsDead)
            {
                brain?.ReceiveDamage(attacker.Position, attacker.Soldier.Id);
                // A punch death uses the knife category and a wounded mode, with the shot running
                // from the attacker to the victim.
                Die(struckView, new HumanHit(struckView.Position, 0, spot, 0f, 0f, -1, -1, false, default),
                    attacker.Position, struckView.Position, WeaponCategory.Knife, SoldierDeathMode.Crumple);
                return;
            }
            else
            {
                ReactToHit(struckView, brain, spot, dealt, explosionHit: false);
            }
        }
        // This is reached only when the body survives or is invulnerable; a killing punch records
        // the damage before Die and returns.
        brain?.ReceiveDamage(attacker.Position, attacker.Soldier.Id);
    }

    /// <summary>
    /// The zone a bare attack hits: 14 when the blow travels along the struck body's facing,
    /// 13 when it travels against it.
    /// </summary>
    public static int PunchZone(Matrix3f facing, Vector3d struck, Vector3d attacker)
    {
        var toStruck = new Vector3d(struck.X - attacker.X, struck.Y - attacker.Y, struck.Z - attacker.Z);
        // This is the dot product of the blow with the body's forward column. Exactly
        // perpendicular counts as front, giving zone 14.
        bool front = toStruck.X * facing.M12 + toStruck.Y * facing.M22 + toStruck.Z * facing.M32 >= 0;
        return front ? 14 : 13;
    }

    /// <summary>Counts scripted deaths, alternating the scripted death variant.</summary>
    private int _deathsSoFar;

    /// <summary>
    /// A radius weapon's blast: every soldier on the roster is handed the shared explosion hit.
    /// </summary>
    public void ApplyExplosion(Vector3d position, float radiusUnits, float falloffUnits, float damageFactor)
    {
        SharedExplosionHit shared = new Igi1ExplosionHit(position, radiusUnits, falloffUnits, damageFactor,
            WeaponCategory.Grenade).ToShared();
        foreach (SoldierModelGroup group in _context.Roster)
        {
            foreach (SoldierAgent agent in group.Agents)
            {
                // Each soldier decides its own dose through ExplosionHit, which presumably routes
                // back to TakeExplosion. The one shared hit is passed by ref to every soldier in
                // turn.
                agent.View.Soldier.ExplosionHit(ref shared);
            }
        }
    }

    /// <summary>
    /// A radius weapon's blast struck one body: the dose, the damage, the flinch and the death it can cost.
    /// </summary>
    public void TakeExplosion(SoldierView soldier, Vector3d position, float radiusUnits, float falloffUnits,
        float damageFactor)
    {
        // An inactive body or a puppet takes no blast.
        if (!ConditionalContainerGate.IsTaskActive(soldier.Soldier) || _context.PuppetsOnly) return;
        HumanHealth body = _context.HealthOf(soldier);
        if (body.IsDead) return;
        Vector3d at = soldier.Position;
        // The dose's miss runs from the occupant's point rather than the feet.
        Vector3d from = SoldierContext.OccupantOrigin(soldier);
        double miss = System.Math.Sqrt((from.X - position.X) * (from.X - position.X)
                                     + (from.Y - position.Y) * (from.Y - position.Y)
                                     + (from.Z - position.Z) * (from.Z - position.Z));
        // The body's radius, from its roster entry where it has one.
        float radius = _context.FindRoster(soldier)?.Body.HumanRadius ?? 2252.8f;
        float damage = ExplosionDamage.Dose((float)miss, ExplosionDamage.EffectiveBodyRadius(radius),
            radiusUnits, falloffUnits, damageFactor);
        // A body beyond the blast's reach takes no damage, no flinch and no grunt.
        if (damage <= 0f) return;
        // An invulnerable body takes no damage from the blast.
        Igi1HumanAi? brain = _context.Brains.TryGetValue(soldier, out Igi1HumanAi? dm) ? dm : null;
        if (brain?.IsInvulnerable == true) return;
        // A blast always strikes zone 13, whatever the geometry.
        float dealt = body.Apply(13, damage, brain?.IsInstantDeathDisabled ?? false);
        if (body.IsDead)
        {
            // A blast with no direction of its own: the miss the dose was measured off.
            var strike = new HumanHit(at, miss, 13, 0f, 0f, -1, -1, false, default);
            // A blast death is silent in mode. The death sound still plays unless the body is in
            // SilentDeaths.
            Die(soldier, strike, position, at, WeaponCategory.Grenade, SoldierDeathMode.Thrown);
        }
        else
        {
            ReactToHit(soldier, brain, 13, dealt, explosionHit: true);
        }
    }

    /// <summary>
    /// The body's hit reaction: its recoil absorbs what the wound dealt, the brain flinches when the recoil says so,
    /// and a grunt is reported — for a blast only when the recoil reacted.
    /// </summary>
    private void ReactToHit(SoldierView soldier, Igi1HumanAi? brain, int zone, float dealt, bool explosionHit)
    {
        if (!_recoil.TryGetValue(soldier, out HumanRecoil? recoil))
        {
            // Recoil is created lazily per body and kept until a load. Its threshold comes from
            // the body's combat data when there is any.
            recoil = soldier.Soldier.Class.CreateRecoil(soldier.Combat?.RecoilThreshold);
            _recoil[soldier] = recoil;
        }
        HumanRecoilOutcome outcome = recoil.Absorb(dealt);
        if (outcome.Flinches)
        {
            brain?.Flinch(zone);
        }
        if (!explosionHit)
        {
            // A round or a punch grunts on every survived hit, subject only to the quiet interval.
            ReportHitSound(soldier);
            return;
        }
        if (outcome.Reacted)
        {
            ReportHitSound(soldier, "ai_xplhit_");
        }
    }

    /// <summary>
    /// Reports a hit's sound to the caller — kept behind the body's own quiet interval, so a body hit
    /// again soon after does not stack its grunts.
    /// </summary>
    /// <remarks>
    /// Needs both <see cref="HitSound"/> and <see cref="HitCooldown"/>; without either nothing is reported.
    /// </remarks>
    private void ReportHitSound(SoldierView view, string prefix = "ai_hit_", int variants = 3)
    {
        // A body with no entry has never grunted and may grunt now. Equality with quietUntil
        // counts as quiet over.
        if (HitSound is not { } play || HitCooldown is not { } cooldown || _hitQuietUntil.TryGetValue(view, out int quietUntil) && _context.TickCount < quietUntil)
        {
            return;
        }

        // The interval is read on each grunt, so a change to the cooldown applies to the next
        // grunt. A cooldown of 0 or less never blocks.
        _hitQuietUntil[view] = _context.TickCount + cooldown();
        play(prefix, variants, view.Position);
    }
}
