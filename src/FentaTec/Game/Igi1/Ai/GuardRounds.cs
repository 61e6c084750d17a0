/*
 * Applies a guard's round to whatever it meets first: the player's body, another roster soldier, a
 * live partner, a thrown explosive, or a world surface. Resolve handles rounds directly. It casts
 * the player's body, then steps through world surfaces with penetration draws, compares the
 * distances, and uses ShotRandom for chance draws before striking the player and cracking the
 * surfaces passed. Rounds from a shooter whose simulation marches rounds return early from
 * Resolve; they are handled instead by MarchedWorld, which AttachGunShotWorld installs and the
 * soldier simulation calls back through Cast, Strike, Effect and PlaySound, drawing from
 * SoundRandom. Both paths strike the player through StrikePlayerWith, which updates the shared
 * HitsOnPlayer counter.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Animation;
using FentaTec.Game.Hosting;
using FentaTec.Game.Igi1.Multiplayer;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.Weapons;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
///     The live IGI-1 bridge between a guard's fire and what
///     that fire hits: the player's body, a live partner's,
///     another team's soldier, an explosive, or the world
///     surface that stops the round.
/// </summary>
public sealed class GuardRounds
{
    /// <summary>
    /// Multiplier that stretches the aim segment: the cast ends four times as far from `from` as
    /// `at` is, so from (0,0,0) aiming at (10,0,0) the cast ends at (40,0,0).
    /// </summary>
    private const double ShotRange = 4d;
    /// <summary>
    /// Distance skipped past each penetrated surface or body crossing before the next one is
    /// considered. A surface at 100 resumes the cast at 120.48.
    /// </summary>
    private const float MarchStep = 20.48f;

    private readonly SoldierSimulation _soldiers;
    private readonly WorldTraceCast _trace;
    private readonly MissionWorld _mission;
    private readonly Igi1Blasts _blasts;
    private readonly Igi1HumanSounds _sounds;
    private readonly Igi1ImpactEffects _impacts;
    private readonly IGuardRoundHost _host;
    private readonly IFentaTecLogger _logger;

    /// <summary>
    ///     Creates the bridge from a guard's fire to what
    ///     it hits.
    /// </summary>
    /// <param name="soldiers">
    ///     the soldier roster
    /// </param>
    /// <param name="trace">
    ///     the world the shot is cast against
    /// </param>
    /// <param name="mission">
    ///     the mission world
    /// </param>
    /// <param name="blasts">
    ///     the live blasts; a round that finds a crate or a
    ///     handle detonates it on the spot
    ///     (<see cref="Igi1Blasts.ApplyRoundContact" />)
    /// </param>
    /// <param name="sounds">
    ///     the sound set; where a round stops, the strike
    ///     sound, and the ricochet that says it was turned aside
    /// </param>
    /// <param name="impacts">
    ///     the impact effects
    /// </param>
    /// <param name="host">
    ///     the game host that spawns the impact particles
    /// </param>
    /// <param name="logger">
    ///     diagnostic logger
    /// </param>
    public GuardRounds(
        SoldierSimulation soldiers, WorldTraceCast trace, MissionWorld mission, Igi1Blasts blasts,
        Igi1HumanSounds sounds, Igi1ImpactEffects impacts, IGuardRoundHost host, IFentaTecLogger logger
    )
    {
        // Every dependency is required; a null argument throws ArgumentNullException before the
        // bridge can be used.
        _impacts = impacts ?? throw new ArgumentNullException(nameof(impacts));
        _mission = mission ?? throw new ArgumentNullException(nameof(mission));
        _blasts = blasts ?? throw new ArgumentNullException(nameof(blasts));
        _sounds = sounds ?? throw new ArgumentNullException(nameof(sounds));
        _soldiers =
            soldiers ?? throw new ArgumentNullException(
                                                        nameof(soldiers));
        _trace = trace ?? throw new ArgumentNullException(nameof(trace));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    ///     Gets the count of rounds guards have fired.
    /// </summary>
    public int Fired { get; private set; }

    /// <summary>
    ///     Gets the count of those rounds that reached the
    ///     player's body.
    /// </summary>
    public int HitsOnPlayer { get; private set; }

    /// <summary>
    ///     Hangs the live round stream on the simulation, so
    ///     every marched round's stop goes through
    ///     <see cref="MarchedWorld" />.
    /// </summary>
    public void AttachGunShotWorld()
    {
        // The impact runtime is handed the mission's SoundRandom before the stream is attached, so
        // marched effects draw from that generator and not from ShotRandom.
        _impacts.Runtime.UseRandom(_mission.SoundRandom);
        _soldiers.SetGunShotWorld(
                                  new MarchedWorld(
                                                   this), new GunShotSoundWindows(), _impacts.Runtime.DetonatePendingChips
                                 );
    }

    /// <summary>
    ///     Casts a guard's round and applies what it found.
    /// </summary>
    public void Resolve(Vector3d from, Vector3d at, float probability, WeaponType weapon, SoldierView? shooter)
    {
        Fired++;

        PlayerCamera? player = _mission.Player;
        HumanHealth playerHealth;
        Vector3d body;
        bool enemyShot;
        HumanHit hit;
        bool struck;
        IReadOnlyList<HumanBodyCrossing> playerCrossings;
        bool exited;
        double next;

        // A standing-in player carries no PlayerCamera; the
        // charge is only sent through the mission's bodies.
        if ( player == null )
        {
            if ( _mission.PlayerStandIn != null && ( shooter == null || !_soldiers.MarchesRounds )
                                                 && ( shooter == null || shooter.Soldier.Team != _soldiers.PlayerTeam ) )
            {
                Vector3d end = new Vector3d(
                                            from.X + ( at.X - from.X ) *ShotRange,
                                            from.Y + ( at.Y - from.Y ) *ShotRange,
                                            from.Z + ( at.Z - from.Z ) *ShotRange);

                // The mission bodies decide what the segment meets; the factory builds one
                // Igi1WeaponHit per body met, carrying the weapon's damage factor and category.
                _mission.Bodies.Shoot(
                                      from, end, shooter?.Soldier, met => new Igi1WeaponHit(met, from, end, weapon.DamageFactor, weapon.Category, shooter, false)
                                       .ToShared(), out _);
            }

            return;
        }

        playerHealth = _mission.PlayerLife.Health;

        // ShotRandom feeds both the surface penetration draws and the two hit draws below, so the
        // order of draws affects outcomes.
        Random random = _mission.ShotRandom;
        Vector3d to = new Vector3d(
                                   from.X + ( at.X - from.X ) *ShotRange,
                                   from.Y + ( at.Y - from.Y ) *ShotRange,
                                   from.Z + ( at.Z - from.Z ) *ShotRange);

        // A round the gunshot stream marches is resolved there.
        if ( shooter != null && _soldiers.MarchesRounds )
        {
            // A marched shooter's round is left to MarchedWorld.Cast; Fired has already been
            // counted, but no cast or draw is made here.
            return;
        }

        body = player.Body.Position;
        // A null shooter is treated as an enemy; only a known shooter on the player's team is not.
        enemyShot = shooter == null || shooter.Soldier.Team != _soldiers.PlayerTeam;
        bool alive = !playerHealth.IsDead;
        hit = default;
        struck = false;
        playerCrossings = [];
        // For a dead player no body is cast, so struck stays false and the round falls through to
        // the soldier and surface handling.
        if ( alive )
        {
            // The detailed body cast is tried first, and its first crossing is used as the strike;
            // the remaining crossings feed the pass-through loop further down.
            if ( _soldiers.TryCastPlayerBody( from, to, body, player.Body.Yaw, out playerCrossings ) &&
                 playerCrossings.Count > 0 )
            {
                HumanBodyCrossing struckCrossing = playerCrossings[0];
                hit = struckCrossing.Hit;
                struck = true;
            }

            // Fallback hit test when the detailed cast finds nothing. A hit found this way has no
            // crossing list, so it can never pass through the body.
            if ( !struck )
            {
                // The body's facing, from its yaw.
                Vector3f axis = new Vector3f(
                                             -MathF.Sin(player.Body.Yaw), MathF.Cos(player.Body.Yaw), 0f);

                struck = HumanHitTest.TryCast(
                                              from, to, body, axis, null, out hit);
            }
        }

        // The world surfaces the charge finds, cast in steps:
        // a surface the round penetrates is remembered and the
        // cast continues beyond it; any other surface stops it.
        List<WorldTraceHit> passed = [];
        bool worldBlocked = false;
        bool worldDeflected = false;
        WorldTraceHit blocker = default;
        Vector3d direction = to - from;
        double flight = direction.Length;
        Vector3d unit = flight > 0 ? direction / flight : default;
        Vector3d travelled = from;
        double cast = 0;

        int guards;

        // At most ten trace casts are made. Each one starts at the current resume point and runs
        // to the far end `to`, so a penetrated surface is never found twice.
        for ( guards = 0; guards < 10 && cast < flight; guards++ )
        {
            if ( !_trace(
                         new WorldTraceRequest(travelled, to, WorldTraceMask.All, _mission.VehicleRoundOwner), out WorldTraceHit surface ) )
            {
                break;
            }

            // The trace distance is measured from `travelled`, so the offset already cast is added
            // to give a distance from `from`: with cast 120.48 and a trace distance of 30, the
            // stored distance is 150.48.
            surface = surface with { Distance = cast + surface.Distance };

            GameMaterialRegistry? materials = _mission.Materials;
            // A surface whose material is unknown, or a mission with no material registry, stops
            // the round outright. Otherwise ResolveEntry weighs penetration power, material,
            // whether the surface has an owner, and the incidence angle, and may draw from
            // ShotRandom.
            GunShotImpact outcome = materials != null && materials.TryGet(surface.Material, out GameMaterial material)
                                        ? GunShotBallistics.ResolveEntry(
                                                                         weapon.PenetrationPower, material, surface.Owner is not null, GunShotBallistics.IncidenceRadians(unit, surface.Normal),
                                                                         false, () => (float)random.NextDouble())
                                        : GunShotImpact.Stopped;

            // Both Stopped and Deflected end the cast; the deflected flag only adds a ricochet
            // sound when the blocker is cracked.
            if ( outcome != GunShotImpact.Penetrated )
            {
                worldBlocked = true;
                worldDeflected = outcome == GunShotImpact.Deflected;
                blocker = surface;
                break;
            }

            passed.Add(surface);
            // Resumes the cast MarchStep beyond the surface along the unit direction.
            cast = surface.Distance + MarchStep;
            travelled = from + unit * cast;
        }

        WorldRayHit worldHit = worldBlocked ? blocker.RayHit : default;

        // With no body hit, a roster soldier may still take the round; failing that, every passed
        // surface and the blocker are cracked.
        if ( !struck )
        {
            if ( HaltAtSoldier() )
            {
                return;
            }

            CrackPassedSurfaces();

            return;
        }

        // The wall wins only when it is more than 40 units nearer than the body hit. With the
        // world at 80 and the body at 130 the round is blocked; with the world at 100 it is not
        // (100 is not less than 90), and the body is struck.
        if ( worldBlocked && worldHit.Distance < hit.Distance - 40d )
        {
            // The round stopped against the surface before it
            // reached his body.
            Stop(worldHit.Position);
            CrackPassedSurfaces();
            _logger.Debug(
                          "Weapon", $"Guard round blocked by {blocker.Kind} '{blocker.Label}' at {blocker.Fraction:P1} before the player body.");
            return;
        }

        // Two independent draws must both be at most `probability`, so the chance of effect is its
        // square: 0.7 gives 0.49.
        if ( random.NextDouble() > probability || random.NextDouble() > probability )
        {
            // The shot found the body but was not given effect.
            if ( HaltAtSoldier() )
            {
                return;
            }

            CrackPassedSurfaces();
            return;
        }

        // Only the surfaces in front of the body are cracked now; those beyond it remain in
        // `passed` for the check after the loop.
        Stop(hit.Position);
        CrackPassed(hit.Distance);

        // A round from the player's own team reaches the body but does no damage.
        if ( !enemyShot )
        {
            return;
        }

        // Nothing continues past a body that died from this strike, or past a hit from the
        // fallback test that has no crossings.
        if ( StrikePlayer(hit) || playerCrossings.Count == 0 )
        {
            return;
        }

        // The body's first crossing material must be penetrated, as judged by Penetrates, before
        // any later crossing is considered.
        if ( !Penetrates(playerCrossings[0].Material) )
        {
            return;
        }

        // The round went through the body: every later
        // crossing beyond one step is offered its own draw.
        exited = false;
        // Crossings closer than MarchStep beyond the last handled point are skipped, so the entry
        // surface is not counted twice.
        next = hit.Distance + MarchStep;
        for ( int index = 1; index < playerCrossings.Count; index++ )
        {
            HumanBodyCrossing crossing = playerCrossings[index];
            if ( crossing.Hit.Distance < next )
            {
                continue;
            }

            // A world blocker in front of a later crossing ends the pass-through.
            if ( worldBlocked && worldHit.Distance < crossing.Hit.Distance )
            {
                break;
            }

            // Each further crossing needs its own pair of passing draws, as the first strike did.
            if ( random.NextDouble() > probability || random.NextDouble() > probability )
            {
                break;
            }

            // An exit crossing does no damage; it marks that the round has left the body and moves
            // the skip threshold past it.
            if ( !crossing.Entering )
            {
                exited = true;
                next = crossing.Hit.Distance + MarchStep;
            }
            else
            {
                // The non-short-circuit `|` makes StrikePlayer run for every entering crossing
                // reached. Processing then ends if the player died, if the round had already
                // exited once, or if this crossing's material is not penetrated.
                if ( StrikePlayer(crossing.Hit) | exited || !Penetrates(crossing.Material) )
                {
                    return;
                }

                next = crossing.Hit.Distance + MarchStep;
            }
        }

        // Surfaces before the body were already cracked and removed. This cracks the rest,
        // together with the blocker, only when the blocker lies beyond the first body hit.
        if ( worldBlocked && worldHit.Distance > hit.Distance )
        {
            CrackPassedSurfaces();
        }

        // Offers the round to the roster soldiers, passing the world blocker so a soldier behind
        // it is not hit. On a soldier hit, only surfaces in front of the soldier crack, and the
        // blocker itself does not.
        bool HaltAtSoldier()
        {
            WorldRayHit? blockedAt = worldBlocked ? worldHit : null;
            if ( !_soldiers.TryShootAiRound(from, to, probability, weapon, shooter, blockedAt, out HumanHit soldierHit) )
            {
                return false;
            }

            CrackPassed(soldierHit.Distance);
            return true;
        }

        // The soldier simulation is told the round's path only when a shooter is known.
        void Stop(Vector3d stop)
        {
            if ( shooter != null )
            {
                _soldiers.NotifyRoundPassed(from, stop, shooter, null);
            }
        }

        // Cracks every remaining passed surface, then the blocker if there is one, adding a
        // ricochet only when the round was deflected.
        void CrackPassedSurfaces()
        {
            CrackPassed(double.MaxValue);
            if ( !worldBlocked )
            {
                return;
            }

            CrackSurface(in blocker);
            if ( worldDeflected )
            {
                _sounds.PlayRicochet(blocker.Position);
            }
        }

        // Surfaces cracked here are removed from `passed`, so a later call with a greater limit
        // does not crack them again.
        void CrackPassed(double upTo)
        {
            foreach ( WorldTraceHit surface in passed )
            {
                if ( surface.Distance < upTo )
                {
                    CrackSurface(in surface);
                }
            }

            passed.RemoveAll(surface => surface.Distance < upTo);
        }

        // The bullet mark needs the material registry; the impact sound, the blast contact and the
        // particle burst are applied regardless.
        void CrackSurface(in WorldTraceHit surface)
        {
            WorldRayHit rayHit = surface.RayHit;
            GameMaterialRegistry? materials = _mission.Materials;
            if ( materials != null )
            {
                player.Marks.TryAdd(
                                    ref rayHit, BulletMarks.SurfaceOf(
                                                                      in surface), materials, true, false, player.MarkProbe, surface.Placement);
            }

            _sounds.PlayBulletImpact(rayHit.Position, false, rayHit.Material);
            _blasts.ApplyRoundContact(rayHit.Position, surface.Owner, surface.Placement, weapon.DamageFactor);
            _host.SpawnImpactBurst(ref rayHit);
        }

        // A missing registry or an unknown material counts as not penetrated.
        bool Penetrates(int material)
        {
            GameMaterialRegistry? materials = _mission.Materials;
            if ( materials == null || !materials.TryGet(material, out GameMaterial resisting) )
            {
                return false;
            }

            // A random draw is taken only when power and resistance are exactly equal; otherwise
            // the draw passed is 0.
            float draw = weapon.PenetrationPower - resisting.BulletResistance == 0f ? (float)random.NextDouble() : 0f;
            return GunShotBallistics.Penetrates(weapon.PenetrationPower, resisting.BulletResistance, draw);
        }

        bool StrikePlayer(HumanHit struckAt)
        {
            // The direct path always uses the weapon's own damage factor, while the marched path
            // passes the round's.
            return StrikePlayerWith(struckAt, from, to, weapon, weapon.DamageFactor, shooter);
        }
    }

    /// <summary>
    ///     Strikes the player with a guard's round and tells
    ///     whether he is dead afterwards.
    /// </summary>
    private bool StrikePlayerWith(
        HumanHit struck, Vector3d from, Vector3d to, WeaponType weapon, float damageFactor,
        SoldierView? shooter
    )
    {
        HumanHealth health = _mission.PlayerLife.Health;
        // Incremented on every strike, including strikes on a body that is already dying, so the
        // count in the log can exceed what was needed to kill.
        HitsOnPlayer++;

        // The player's task takes the round; a standing-in
        // player has no task, so the round reaches his events.
        Igi1WeaponHit wound =
            new Igi1WeaponHit(
                              struck, from, to, damageFactor, weapon.Category, shooter, false);

        HumanPlayerTask? task = _mission.PlayerTask;
        // The player's task takes the shared form of the hit by reference; without a task the
        // mission events take it, and if those are null too, the round has no effect.
        if ( task != null )
        {
            WeaponHit request = wound.ToShared();
            task.WeaponHit(
                           ref request);
        }
        else
        {
            _mission.PlayerEvents?.TakeRound(
                                             wound);
        }

        _logger.Information(
                            "Weapon", $"A guard's {weapon.ScriptId} hit the player in the {HumanDamage.ZoneName(struck.Zone)} " +
                                      $"({HitsOnPlayer} of {Fired} round(s); {health.RemainingFraction:P0} left).");

        if ( health.IsDead )
        {
            _logger.Information(
                                "Weapon", $"The player is DEAD after {HitsOnPlayer} hit(s) from {Fired} round(s), " +
                                          $"struck in zone {struck.Zone}; the death camera has pulled back.");
        }

        // This is the value Resolve uses to stop further crossings, and the marched Strike
        // discards it.
        return health.IsDead;
    }

    /// <summary>
    ///     A roster soldier's body, captured with the
    ///     crossing so the strike reaches it without a
    ///     second lookup.
    /// </summary>
    private sealed record SoldierContact(SoldierView View, HumanHit Hit);

    /// <summary>
    ///     The local player's body, carried with its crossing.
    /// </summary>
    private sealed record PlayerContact(HumanHit Hit);

    /// <summary>
    ///     A live partner's body and the crossing the charge
    ///     found on it.
    /// </summary>
    private sealed record PartnerContact(Igi1NetworkPlayer Partner, HumanHit Hit);

    /// <summary>
    ///     The explosive the charge met.
    /// </summary>
    private sealed record ExplosiveContact(object Target);

    /// <summary>
    ///     The live round stream: the world the stream
    ///     marches, the cast it consumes and the strokes of
    ///     a resolved stop.
    /// </summary>
    private sealed class MarchedWorld(GuardRounds rounds) : IGunShotWorld
    {
        /// <summary>
        ///     The nearest stop along the projectile's cast:
        ///     the world surface, an explosive, a soldier, the
        ///     player or a live partner, whichever is nearest.
        /// </summary>
        public bool Cast(GunShotRound round, Vector3d start, Vector3d limit, out GunShotContact contact)
        {
            // Each later candidate replaces the contact only when it is strictly nearer, so on
            // equal distances the one checked earlier (the surface, then the explosive, soldier,
            // player and partners) is kept.
            contact = default;
            bool found = false;
            double nearest = double.PositiveInfinity;

            MissionWorld mission = rounds._mission;
            SoldierView? shooter = round.Shooter as SoldierView;
            // A shooter that is not a SoldierView is given team 1 for the friendly checks below.
            int team = shooter?.Soldier.Team ?? 1;

            if ( rounds._trace(
                                new WorldTraceRequest(start, limit, WorldTraceMask.All, mission.VehicleRoundOwner, null, false, false, null, true), out WorldTraceHit hit) )
            {
                GameMaterialRegistry? materials = mission.Materials;
                GameMaterial? material = materials != null && materials.TryGet(hit.Material, out GameMaterial surface)
                                             ? surface
                                             : null;

                // An exit hit puts the material in the exit slot and leaves the entry slot null;
                // an entry hit does the reverse. An owned surface sets the flag that the stream
                // tests.
                contact = new GunShotContact(
                                             hit.Position, hit.Normal, hit.Distance, hit.IsExit ? null : material, hit.IsExit ? material : null,
                                             hit.Owner is not null, false, hit);

                nearest = hit.Distance;
                found = true;
            }

            // An explosive nearer than the surface meets the
            // charge first.
            GrenadeSimulation? grenades = mission.Player?.Grenades;
            // Explosives are cast only through the player camera's grenade simulation, so without
            // a camera none are met.
            if ( grenades != null && grenades.TryStrike(start, limit, out double thrownAt, out object? scorched) && thrownAt < nearest )
            {
                Vector3d path = limit - start;
                double length = path.Length;
                // The strike point is scaled along the segment: thrownAt 50 on a path of length
                // 200 gives start plus a quarter of the path.
                Vector3d struck = length > 0 ? start + path * ( thrownAt / length ) : start;

                // The explosive's normal is the reversed unit travel direction; a zero-length path
                // leaves it zero.
                Vector3f toward =
                    length > 0
                        ? new Vector3f(
                                       (float)(-path.X / length), (float)(-path.Y / length), (float)(-path.Z / length))
                        : default;

                contact = new GunShotContact(
                                             struck, toward, thrownAt, null, null, true, false, new ExplosiveContact(scorched));

                nearest = thrownAt;
                found = true;
            }

            // The soldier cast receives the shooter and team; a soldier is taken only when it is
            // returned non-null and is nearer than the current stop.
            if ( rounds._soldiers.TryCastRoundAtSoldiers(
                                                                start, limit, shooter, team, out SoldierView? soldier,
                                                                out HumanHit hitBody) && soldier is not null && hitBody.Distance < nearest )
            {
                contact = BodyContact(in hitBody, new SoldierContact(soldier, hitBody));

                nearest = hitBody.Distance;
                found = true;
            }

            // The player's body, for a shooter not on his team,
            // given effect by the round's two draws.
            PlayerCamera? player = mission.Player;
            // The player's body is cast only while he is alive and for a shooter not on his team.
            // Its first crossing is the candidate.
            if ( player != null && !mission.PlayerLife.Health.IsDead && team != rounds._soldiers.PlayerTeam &&
                 rounds._soldiers.TryCastPlayerBody(
                                                    start, limit, player.Body.Position, player.Body.Yaw, out IReadOnlyList<HumanBodyCrossing>? crossings) &&
                 crossings.Count > 0 )
            {
                HumanHit playerHit = crossings[0].Hit;

                // Both draws come from SoundRandom and must be at most the round's probability; a
                // failed draw leaves the nearer stop unchanged and does not fall back to a later
                // crossing.
                if ( playerHit.Distance < nearest &&
                     mission.SoundRandom.NextDouble() <= round.Probability &&
                     mission.SoundRandom.NextDouble() <= round.Probability )
                {
                    // The hit takes the crossing's material and direction so BodyContact can fill
                    // the right material slot.
                    playerHit = playerHit with { Material = crossings[0].Material, IsExit = !crossings[0].Entering };

                    contact = BodyContact(in playerHit, new PlayerContact(playerHit));

                    nearest = playerHit.Distance;
                    found = true;
                }
            }

            // Each living partner's body.
            foreach ( Igi1NetworkPlayer partner in mission.NetworkPlayers )
            {
                // Partners are skipped when dead, when the shooter is on the player's team, or
                // when the cast finds no crossing.
                if ( partner.IsDead || team == rounds._soldiers.PlayerTeam || !rounds._soldiers.TryCastPartnerBody(
                                                                                                                    partner, start, limit, partner.Player.Body.Position, partner.Player.Body.Yaw,
                                                                                                                    out IReadOnlyList<HumanBodyCrossing>? partnerBodies) || partnerBodies.Count < 1 )
                {
                    continue;
                }

                HumanHit partnerHit = partnerBodies[0].Hit;

                if ( partnerHit.Distance >= nearest )
                {
                    continue;
                }

                // Partners get the same pair of draws as the player, made per partner and only
                // once the partner is nearer than the current stop.
                if ( mission.SoundRandom.NextDouble() > round.Probability ||
                     mission.SoundRandom.NextDouble() > round.Probability )
                {
                    continue;
                }

                partnerHit = partnerHit with { Material = partnerBodies[0].Material, IsExit = !partnerBodies[0].Entering };

                contact = BodyContact(in partnerHit, new PartnerContact(partner, partnerHit));

                nearest = partnerHit.Distance;
                found = true;
            }
            // False means the round met nothing between start and limit, and the contact is left
            // at its default.
            return found;
        }

        /// <summary>
        ///     Gets the ammunition a guard's weapon resolves
        ///     through, by its calibre
        ///     (<see cref="MissionWorld.AmmoTypes" />).
        /// </summary>
        public AmmoType? AmmunitionOf(WeaponType weapon)
        {
            // Null is returned when the mission has no ammunition registry or when no entry
            // matches the weapon's calibre.
            AmmoTypeRegistry? ammo = rounds._mission.AmmoTypes;

            return ammo != null && ammo.TryGetByCalibre(weapon.CalibreId, out AmmoType type) ? type : null;
        }

        /// <summary>
        ///     Resolves a stop into its mark, effect and impact
        ///     burst.  An explosive's stop draws nothing here;
        ///     a body's stop draws only its effect.
        /// </summary>
        public void Effect(GunShotRound round, in GunShotRecord record)
        {
            // An explosive draws no effect; its response comes only from Strike.
            if ( record.Contact.Payload is ExplosiveContact )
            {
                return;
            }

            if ( record.Contact.Payload is not WorldTraceHit surface )
            {
                // Bodies and other non-surface payloads get just the effect, with the final flag
                // set to true, and no mark or burst.
                rounds._impacts.RunGunShotEffect(
                                                 record.Contact.Position, record.Contact.Normal, record.Vector, record.Effect ?? default, true);

                return;
            }

            // The surface's own bullet mark.
            PlayerCamera? player = rounds._mission.Player;
            if ( player != null && rounds._mission.Materials is { } materials )
            {
                // The mark records whether this record is an entry and whether it is an exit
                // crossing, and is drawn only when there is a player camera and a material
                // registry.
                player.Marks.TryAdd(
                                    surface.RayHit, BulletMarks.SurfaceOf(
                                                                          ref surface), materials, record.IsEntry, record.ExitCrossing, player.MarkProbe, surface.Placement);
            }

            rounds._impacts.RunGunShotEffect(surface.Position, surface.Normal, record.Vector, record.Effect ?? default, false);

            // An exit crossing draws its mark and effect but no impact burst.
            if ( !record.ExitCrossing )
            {
                WorldRayHit hit = surface.RayHit;
                rounds._host.SpawnImpactBurst(
                                              ref hit);
            }
        }

        private GunShotContact BodyContact(in HumanHit hit, object payload)
        {
            GameMaterial? material = null;
            GameMaterialRegistry? materials = rounds._mission.Materials;
            if ( materials != null )
            {
                // A negative or unknown material index falls back to the material named "Flesh";
                // if that is missing too, the contact carries no material.
                if ( hit.Material >= 0 && materials.TryGet(hit.Material, out GameMaterial struck) )
                {
                    material = struck;
                }
                else if ( materials.TryGetByName("Flesh", out GameMaterial flesh) )
                {
                    material = flesh;
                }
            }

            // Body contacts set both flags to true; the material goes to the exit slot for an exit
            // hit and to the entry slot otherwise.
            return new GunShotContact(
                                      hit.Position, hit.Normal, hit.Distance, hit.IsExit ? null : material, hit.IsExit ? material : null, true, true, payload);
        }

        public void Strike(GunShotRound round, in GunShotContact contact, Vector3f travel)
        {
            // The struck point is the round's origin moved by the travel vector.
            Vector3d world = new Vector3d(
                                          round.Origin.X + travel.X, round.Origin.Y + travel.Y, round.Origin.Z + travel.Z);

            switch ( contact.Payload )
            {
                case SoldierContact {View : var view, Hit : var hit}:
                    rounds._soldiers.StrikeWithRound(
                                                     view, hit, round.Origin, world, round.Weapon, round.DamageFactor, round.Shooter as SoldierView);

                    break;
                case PlayerContact {Hit : var hit}:
                    rounds.StrikePlayerWith(
                                            hit, round.Origin, world, round.Weapon, round.DamageFactor, round.Shooter as SoldierView);

                    break;
                case PartnerContact {Partner : var partner, Hit : var hit}:
                {
                    // Without mission player events a partner's hit is dropped.
                    Igi1PlayerEvents? events = rounds._mission.PlayerEvents;
                    if ( events == null )
                    {
                        break;
                    }

                    events.TakeRound(
                                     partner, new Igi1WeaponHit(hit, round.Origin, world, round.DamageFactor, round.Weapon.Category, round.Shooter as SoldierView, false));

                    break;
                }

                // The handle or crate the stream met
                // detonates on the spot.
                case WorldTraceHit surface:
                    // A surface payload hands its position, owner and placement to the blasts,
                    // which detonate an explosive surface in place.
                    rounds._blasts.ApplyRoundContact(
                                                     surface.Position, surface.Owner, surface.Placement, round.DamageFactor);

                    break;
                case ExplosiveContact {Target : var explosive}:
                    // The explosive gets the round's damage factor through the static grenade
                    // strike.
                    GrenadeSimulation.Strike(explosive, round.DamageFactor);

                    break;
            }
        }

        public void PlaySound(string definition, Vector3d position)
        {
            // Marched-round sounds go straight to the sound set by definition and position.
            rounds._sounds.PlayMarchedRoundSound(definition, position);
        }

        void IGunShotWorld.Strike(GunShotRound round, in GunShotContact contact, Vector3f travel)
        {
            // The explicit interface members only forward to the public methods, so callers using
            // either the interface or the class reach the same code.
            Strike(round, in contact, travel);
        }

        void IGunShotWorld.Effect(GunShotRound round, in GunShotRecord record)
        {
            Effect(round, in record);
        }
    }
}
