/*
 * Resolves the shots guards fire, with a hit on the player, another soldier or a blocking surface,
 * and its sounds, marks and effects. There are two routes. AttachGunShotWorld hands the soldier
 * simulation a MarchedWorld, which casts each marched round against the nearest surface, soldier
 * body and player body and then applies the strike and effect. Resolve handles a shot in one step:
 * it walks up to ten surfaces the round may shatter through, then rolls for the player body and
 * any further body crossings. Both routes damage the player through StrikePlayerWith, which shares
 * the Fired and HitsOnPlayer counters.
 */
using System;
using System.Collections.Generic;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Formats.Animation;
using GarnoVik.Game.Hosting;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Igi1.Weapons;
using GarnoVik.Game.Igi1.World;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi1.Ai;

/// <summary>THE RETURN FIRE — the shots a guard's rifle sends back at the player.</summary>
public sealed class GuardRounds
{
  private readonly SoldierSimulation _soldiers;
  private readonly WorldTraceCast _trace;
  private readonly MissionWorld _mission;
  private readonly Igi1PlayerHarm _harm;
  private readonly Igi1Blasts _blasts;
  private readonly Igi1HumanSounds _sounds;

  private readonly Igi1ImpactEffects _impacts;
  private readonly IGuardRoundHost _host;
  private readonly IGarnoVikLogger _logger;
  public GuardRounds(SoldierSimulation soldiers, WorldTraceCast trace, MissionWorld mission, Igi1PlayerHarm harm, Igi1Blasts blasts, Igi1HumanSounds sounds, Igi1ImpactEffects impacts, IGuardRoundHost host, IGarnoVikLogger logger)
  {
    _impacts = impacts ?? throw new ArgumentNullException(nameof(impacts));
    _mission = mission ?? throw new ArgumentNullException(nameof(mission));
    _harm = harm ?? throw new ArgumentNullException(nameof(harm));
    _blasts = blasts ?? throw new ArgumentNullException(nameof(blasts));
    _sounds = sounds ?? throw new ArgumentNullException(nameof(sounds));
    _soldiers = soldiers ?? throw new ArgumentNullException(nameof(soldiers));
    _trace = trace ?? throw new ArgumentNullException(nameof(trace));
    _host = host ?? throw new ArgumentNullException(nameof(host));
    _logger = logger ?? throw new ArgumentNullException(nameof(logger));
  }

  /// <summary>Player rounds computed against a soldier shot's origin and aim.</summary>
  public int Fired { get; private set; }
  /// <summary>Of those, the ones that struck the player's body.</summary>
  public int HitsOnPlayer { get; private set; }

  /// <summary>Hangs the marched world resolver off the soldier simulation.</summary>
  public void AttachGunShotWorld()
  {
    // The impact runtime is switched to the mission's SoundRandom before the world is attached, so
    // marched-round effects draw from the same generator that MarchedWorld.Cast uses for its
    // player-hit rolls.
    _impacts.Runtime.UseRandom(_mission.SoundRandom);
    _soldiers.SetGunShotWorld(new MarchedWorld(this), new GunShotSoundWindows(), _impacts.Runtime.DetonatePendingChips);
  }

  /// <summary>
  /// The world a marched round is cast against: the nearest blocking surface, the nearest soldier body
  /// and the player's body, then the strike and the effect for whichever it reached.
  /// </summary>
  private sealed class MarchedWorld(GuardRounds rounds) : IGunShotWorld
  {

    private readonly GuardRounds _rounds = rounds;

    /// <summary>
    /// The three casts run in order, and each later candidate replaces the contact only if it is
    /// strictly nearer than upTo. For example, a surface at 300, a soldier at 250 and the player at
    /// 200 (rolls passed) leave the player contact. When nothing is reached, the method returns
    /// false with a default contact.
    /// </summary>
    public bool Cast(GunShotRound round, Vector3d start, Vector3d limit, out GunShotContact contact)
    {
      contact = default;
      bool hit = false;
      double upTo = double.PositiveInfinity;
      MissionWorld mission = _rounds._mission;
      SoldierView? shooter = round.Shooter as SoldierView;
      // A shooter that is not a SoldierView is treated as team 1 for both the soldier cast and the
      // player-team check.
      int shooterTeam = shooter?.Soldier.Team ?? 1;
      WorldTraceRequest request = new(start, limit, WorldTraceMask.Surface, mission.VehicleRoundOwner, null, false, false, null, true);
      if (_rounds._trace(ref request, out WorldTraceHit touched))
      {
        GameMaterialRegistry? materials = mission.Materials;
        GameMaterial? material = (materials is not null && materials.TryGet(touched.Material, out GameMaterial surface)) ? surface : null;
        // An exit surface puts its material in the exit slot and an entry surface in the entry
        // slot. A surface with an owner is flagged as hittable, and the raw trace hit becomes the
        // payload that Strike and Effect switch on.
        contact = new GunShotContact(touched.Position, touched.Normal, touched.Distance, touched.IsExit ? null : material, touched.IsExit ? material : null, touched.Owner is not null, false, touched);
        upTo = touched.Distance;
        hit = true;
      }

      if (_rounds._soldiers.TryCastRoundAtSoldiers(start, limit, shooter, shooterTeam, out SoldierView? struck, out HumanHit strike)
        && struck is not null && strike.Distance < upTo)
      {
        contact = BodyContact(strike, new SoldierContact(struck, strike));
        upTo = strike.Distance;
        hit = true;
      }

      PlayerCamera? player = mission.Player;
      // The player body is cast only while the player is alive and the shooter is on another team,
      // so rounds from the player's own team pass through the player.
      if (player is not null && !mission.PlayerHealth.IsDead && shooterTeam != _rounds._soldiers.PlayerTeam
        && _rounds._soldiers.TryCastPlayerBody(start, limit, player.Body.Position, player.Body.Yaw,
          out IReadOnlyList<HumanBodyCrossing> crossings) && crossings.Count > 0)
      {
        HumanHit struckPlayer = crossings[0].Hit;
        if (struckPlayer.Distance < upTo
          && mission.SoundRandom.NextDouble() <= round.Probability && mission.SoundRandom.NextDouble() <= round.Probability)
        {
          HumanBodyCrossing crossing = crossings[0];
          struckPlayer = crossing.Hit;
          // The crossing's material and entry direction overwrite the copied hit, so BodyContact
          // picks the right material and chooses the entry or exit slot.
          struckPlayer.Material = crossing.Material;
          struckPlayer.IsExit = !crossing.Entering;
          contact = BodyContact(struckPlayer, new PlayerContact(struckPlayer));
          hit = true;
        }
      }
      return hit;
    }

    public void Strike(GunShotRound round, in GunShotContact contact, Vector3f travel)
    {
      // The stop point is the round's origin moved by the travel vector. It is passed on as the
      // far end of the shot for soldier and player damage.
      Vector3d stop = new(round.Origin.X + travel.X, round.Origin.Y + travel.Y, round.Origin.Z + travel.Z);
      // The payload type decides the strike: soldier damage, player damage, or a blast contact on
      // the surface's owner and placement. Any other payload does nothing.
      switch (contact.Payload)
      {
        case SoldierContact soldier:
          _rounds._soldiers.StrikeWithRound(soldier.View, soldier.Hit, round.Origin, stop, round.Weapon,
          round.DamageFactor, round.Shooter as SoldierView);
          break;
        case PlayerContact player:
          _rounds.StrikePlayerWith(player.Hit, round.Origin, stop, round.Weapon, round.DamageFactor, round.Shooter as SoldierView);
          break;
        case WorldTraceHit blocked:
          _rounds._blasts.ApplyRoundContact(blocked.Position, blocked.Owner, blocked.Placement, round.DamageFactor);
          break;
      }
    }

    public void PlaySound(string definition, Vector3d position)
      => _rounds._sounds.PlayMarchedRoundSound(definition, position);

    /// <summary>The ammunition record for the round's calibre.</summary>
    public AmmoType? AmmunitionOf(WeaponType weapon)
      => _rounds._mission.AmmoTypes is { } ammo && ammo.TryGetByCalibre(weapon.CalibreId, out AmmoType found) ? found : null;

    /// <summary>The marched round's effect: bullet mark, surface effect and impact burst on a world
    /// contact, the body effect otherwise.</summary>
    public void Effect(GunShotRound round, in GunShotRecord record)
    {
      // A world surface gets a bullet mark (only with a player and a material registry), the
      // surface effect, and an impact burst that is skipped on an exit crossing. Every other
      // payload gets the body variant of the effect.
      switch (record.Contact.Payload)
      {
        case WorldTraceHit surface:
          PlayerCamera? player = _rounds._mission.Player;
          if (player is not null)
          {
            GameMaterialRegistry? materials = _rounds._mission.Materials;
            if (materials is not null)
            {
              WorldRayHit touched = surface.RayHit;
              player.Marks.TryAdd(ref touched, BulletMarks.SurfaceOf(in surface), materials,
                isEntry: record.IsEntry, exitCrossing: record.ExitCrossing, player.MarkProbe,
                surface.Placement);
            }
          }
          _rounds._impacts.RunGunShotEffect(surface.Position, surface.Normal, record.Vector, in record.Effect, wasBodyHit: false);
          if (!record.ExitCrossing)
          {
            WorldRayHit ray = surface.RayHit;
            _rounds._host.SpawnImpactBurst(ref ray);
          }

          break;

        default:
          _rounds._impacts.RunGunShotEffect(record.Contact.Position, record.Contact.Normal, record.Vector, in record.Effect, wasBodyHit: true);
          break;
      }
    }

    /// <summary>The contact for a body a round crosses, with the body's own material or flesh.</summary>
    private GunShotContact BodyContact(in HumanHit hit, object payload)
    {
      // The material is the hit's own material when its index is non-negative and registered.
      // Otherwise it falls back to the registry entry named "Flesh", and it stays null when there
      // is no registry or neither lookup succeeds.
      GameMaterial? material = null;
      GameMaterialRegistry? materials = _rounds._mission.Materials;
      if (materials is not null)
      {
        if (hit.Material >= 0 && materials.TryGet(hit.Material, out GameMaterial resolved))
        {
          material = resolved;
        }
        else if (materials.TryGetByName("Flesh", out GameMaterial flesh))
        {
          material = flesh;
        }
      }

      // Body contacts are always hittable and marked terminated. The material goes to the exit
      // slot when the hit is an exit.
      return new GunShotContact(hit.Position, hit.Normal, hit.Distance, hit.IsExit ? null : material,
      hit.IsExit ? material : null, hittable: true, terminated: true, payload);
    }

    /// <summary>
    /// The explicit interface members forward to the public Strike and Effect, so both names share
    /// one implementation.
    /// </summary>
    void IGunShotWorld.Strike(GunShotRound round, in GunShotContact contact, Vector3f travel)
      => Strike(round, in contact, travel);
    void IGunShotWorld.Effect(GunShotRound round, in GunShotRecord record)
      => Effect(round, in record);
  }

  /// <summary>The soldier body a guard round struck.</summary>
  private sealed record SoldierContact(SoldierView View, HumanHit Hit);

  /// <summary>The player's body a guard round struck.</summary>
  private sealed record PlayerContact(HumanHit Hit);

  /// <summary>Resolves one guard shot against the world, the other soldiers and the player's body.</summary>
  public void Resolve(Vector3d from, Vector3d at, float probability, WeaponType weapon, SoldierView? shooter)
  {
    // MaxWorldPasses caps how many shatterable surfaces one shot can pass through. PassTolerance
    // is the gap skipped past each surface or body crossing before the next cast. BlockerTolerance
    // is how far in front of the player body a blocker must be to stop the round.
    const int MaxWorldPasses = 10;
    const double PassTolerance = 20.48f;
    const double BlockerTolerance = 40;

    // Fired counts every call, including the early returns with no player and for marching
    // shooters.
    Fired++;
    PlayerCamera? player = _mission.Player;
    if (player is null)
    {
      if (_mission.PlayerStandIn is not null && !(shooter is not null && _soldiers.MarchesRounds)
        && (shooter is null || shooter.Soldier.Team != _soldiers.PlayerTeam))
      {
        // The aim segment is extended to four times its length from the muzzle. For example, from
        // (0,0,0) toward (10,0,0) ends at (40,0,0). The same extension gives 'to' below.
        Vector3d end = new(from.X + ((at.X - from.X) * 4), from.Y + ((at.Y - from.Y) * 4),
        from.Z + ((at.Z - from.Z) * 4));
        HumanHit standInHit = default;
        _mission.Bodies.Shoot(from, end, shooter?.Soldier,
        met => new Igi1WeaponHit(met, from, end, weapon.DamageFactor, weapon.Category, shooter, false).ToShared(), ref standInHit);
      }
      return;
    }

    HumanHealth health = _mission.PlayerHealth;
    Random random = _mission.ShotRandom;
    Vector3d to = new(from.X + ((at.X - from.X) * 4), from.Y + ((at.Y - from.Y) * 4), from.Z + ((at.Z - from.Z) * 4));
    // For a marching shooter, this call only draws a tracer to the first blocking surface. Resolve
    // does no hit, damage or sound for that shot.
    if (shooter is not null && _soldiers.MarchesRounds)
    {
      WorldTraceRequest request = new(from, to, WorldTraceMask.Surface, null, null, false, false, null, false);
      Vector3d end = _trace(ref request, out WorldTraceHit blocked) ? blocked.Position : to;
      SpawnStreak(player, from, end, weapon);
      return;
    }

    Vector3d playerPosition = player.Body.Position;
    bool roundIsEnemy = shooter is null || shooter.Soldier.Team != _soldiers.PlayerTeam;
    bool playerIsLive = !health.IsDead;
    HumanHit hit = default;
    bool bodyHit = false;
    IReadOnlyList<HumanBodyCrossing> crossings = Array.Empty<HumanBodyCrossing>();
    if (playerIsLive)
    {
      if (_soldiers.TryCastPlayerBody(from, to, playerPosition, player.Body.Yaw, out crossings) && crossings.Count > 0)
      {
        hit = crossings[0].Hit;
        bodyHit = true;
      }

      if (!bodyHit)
      {
        // The facing is built from the body yaw: yaw 0 gives (0,1,0). The fallback leaves
        // crossings empty, so a hit found here never reaches the penetration loop.
        Vector3f facing = new(-MathF.Sin(player.Body.Yaw), MathF.Cos(player.Body.Yaw), 0f);
        bodyHit = HumanHitTest.TryCast(from, to, playerPosition, facing, null, ref hit, 0d);
      }
    }

    List<WorldTraceHit> passed = [];
    bool worldBlocked = false;
    bool worldDeflected = false;
    WorldTraceHit blocker = default;
    Vector3d line = to - from;
    double length = line.Length;
    Vector3d direction = length > 0 ? line / length : default;
    Vector3d passFrom = from;
    double passedFor = 0;
    // Each trace starts past the last shattered surface, and its distance is made absolute by
    // adding passedFor. For example, a shatter at 100 restarts the trace at 120.48, and a surface
    // then found 50 further on is recorded at 170.48. A surface with an unknown material counts as
    // Stop and blocks.
    for (int pass = 0; pass < MaxWorldPasses && passedFor < length; pass++)
    {
      WorldTraceRequest request = new(passFrom, to, WorldTraceMask.Surface, _mission.VehicleRoundOwner, null, false, false, null, false);
      if (!_trace(ref request, out WorldTraceHit surface))
      {
        break;
      }

      surface.Distance = passedFor + surface.Distance;
      GameMaterial? material = _mission.Materials is { } materials && materials.TryGet(surface.Material, out GameMaterial found) ? found : null;

      GunShotImpact entry = material is not null
        ? GunShotBallistics.ResolveEntry(weapon.PenetrationPower, material,
          surface.Owner is not null,
          GunShotBallistics.IncidenceRadians(direction, surface.Normal),
          isUnderwater: false, () => (float)random.NextDouble())
        : GunShotImpact.Stop;
      // Any outcome but Shatter blocks the round at that surface, and a Ricochet also marks it as
      // deflected for the sound played later.
      if (entry != GunShotImpact.Shatter)
      {
        worldBlocked = true;
        worldDeflected = entry == GunShotImpact.Ricochet;
        blocker = surface;
        break;
      }

      passed.Add(surface);
      passedFor = surface.Distance + PassTolerance;
      passFrom = from + (direction * passedFor);
    }

    WorldRayHit worldHit = worldBlocked ? blocker.RayHit : default;
    // The tracer always runs to the blocker if there is one, otherwise to the extended end, even
    // when the player is hit before the blocker.
    SpawnStreak(player, from, worldBlocked ? worldHit.Position : to, weapon);
    // On a player miss the round may still strike a soldier. Otherwise every passed surface and
    // the blocker get their effects.
    if (!bodyHit)
    {
      if (ResolveSoldierRound())
      {
        return;
      }

      PlayPassedAndBlocker();
      return;
    }

    // A blocker only counts when it is more than 40 units nearer than the body hit. For example, a
    // blocker at 500 and a body at 530 still lets the body be struck, because 500 is not below
    // 490.
    if (worldBlocked && worldHit.Distance < hit.Distance - BlockerTolerance)
    {
      NotifyPassed(worldHit.Position);
      PlayPassedAndBlocker();
      _logger.Debug("Weapon", $"Guard round blocked by {blocker.Kind} '{blocker.Label}' at {blocker.Fraction:P1} before the player body.");
      return;
    }

    // As in the marched cast, two rolls must both pass, and a failed roll lets the round go on to
    // the soldiers.
    if (random.NextDouble() > probability || random.NextDouble() > probability)
    {
      if (ResolveSoldierRound())
      {
        return;
      }

      PlayPassedAndBlocker();
      return;
    }

    NotifyPassed(hit.Position);
    // Only the passed surfaces before the body get their effects here, and they are removed from
    // the list so later calls do not repeat them.
    PlayPassed(hit.Distance);
    // A round from the player's own team passes the checks above but deals no damage.
    if (!roundIsEnemy)
    {
      return;
    }

    // StrikePlayer returns true once the player is dead, which ends the shot. An empty crossing
    // list means the fallback hit test was used, with nothing further to cross.
    if (StrikePlayer(hit) || crossings.Count == 0)
    {
      return;
    }

    if (!Penetrates(crossings[0].Material))
    {
      return;
    }

    bool exited = false;
    double cap = hit.Distance + PassTolerance;
    // Later crossings within PassTolerance of the last handled one are skipped. Each new crossing
    // needs the blocker to lie beyond it and two more passing rolls.
    for (int next = 1; next < crossings.Count; next++)
    {
      HumanBodyCrossing crossing = crossings[next];
      if (crossing.Hit.Distance < cap)
      {
        continue;
      }

      if (worldBlocked && worldHit.Distance < crossing.Hit.Distance)
      {
        break;
      }

      if (random.NextDouble() > probability || random.NextDouble() > probability)
      {
        break;
      }

      if (!crossing.Entering)
      {
        exited = true;
      }
      else if (StrikePlayer(crossing.Hit) | exited || !Penetrates(crossing.Material))
      {
        return;
      }

      cap = crossing.Hit.Distance + PassTolerance;
    }

    // When the blocker lies past the first body hit, its sound and effects play along with the
    // surfaces still left in the list.
    if (worldBlocked && worldHit.Distance > hit.Distance)
    {
      PlayPassedAndBlocker();
    }

    bool ResolveSoldierRound()
    {
      // A blocker hit is passed to the soldier shot so that it can limit the round. On a soldier
      // hit, only the surfaces before that soldier get their effects.
      if (!_soldiers.TryShootAiRound(from, to, probability, weapon, shooter, worldBlocked ? worldHit : null, out HumanHit struck))
      {
        return false;
      }

      PlayPassed(struck.Distance);
      return true;
    }

    void NotifyPassed(Vector3d stop)
    {
      if (shooter is not null)
      {
        _soldiers.NotifyRoundPassed(from, stop, shooter, null);
      }
    }

    void PlayPassedAndBlocker()
    {
      PlayPassed(double.MaxValue);
      if (!worldBlocked)
      {
        return;
      }

      PlaySurface(in blocker);
      if (worldDeflected)
      {
        _sounds.PlayRicochet(blocker.Position);
      }
    }

    // Each surface nearer than upTo gets its effects and is then removed, so a second call never
    // replays it. double.MaxValue plays all remaining surfaces.
    void PlayPassed(double upTo)
    {
      foreach (WorldTraceHit surface in passed)
      {
        if (surface.Distance < upTo)
        {
          PlaySurface(in surface);
        }
      }

      passed.RemoveAll(surface => surface.Distance < upTo);
    }

    void PlaySurface(in WorldTraceHit surface)
    {
      WorldRayHit ray = surface.RayHit;
      GameMaterialRegistry? materials = _mission.Materials;
      if (materials is not null)
      {
        player.Marks.TryAdd(ref ray, BulletMarks.SurfaceOf(in surface), materials, true, false, player.MarkProbe, surface.Placement);
      }

      _sounds.PlayBulletImpact(ray.Position, false, ray.Material);
      _blasts.ApplyRoundContact(ray.Position, surface.Owner, surface.Placement, weapon.DamageFactor);
      _host.SpawnImpactBurst(ref ray);
    }

    bool Penetrates(int material)
    {
      GameMaterialRegistry? materials = _mission.Materials;
      if (materials is null || !materials.TryGet(material, out GameMaterial found))
      {
        return false;
      }

      // The random roll is used only when the penetration power exactly equals the material's
      // resistance. Otherwise the roll is 0. An unregistered material never penetrates.
      float roll = weapon.PenetrationPower - found.BulletResistance == 0f ? (float)random.NextDouble() : 0f;
      return GunShotBallistics.Penetrates(weapon.PenetrationPower, found.BulletResistance, roll);
    }

    bool StrikePlayer(HumanHit struck)
      => StrikePlayerWith(struck, from, to, weapon, weapon.DamageFactor, shooter);
  }

  /// <summary>
  /// Every call counts a hit on the player. The hit goes to the player task when there is one,
  /// otherwise to the player events. The return value is whether the player is now dead, which
  /// Resolve uses to stop and the marched Strike ignores.
  /// </summary>
  private bool StrikePlayerWith(HumanHit struck, Vector3d from, Vector3d to, WeaponType weapon, float damageFactor, SoldierView? shooter)
  {
    HumanHealth health = _mission.PlayerHealth;
    HitsOnPlayer++;
    var soldierHit = new Igi1WeaponHit(struck, from, to, damageFactor, weapon.Category, shooter);
    if (_mission.PlayerTask is { } player)
    {
      WeaponHit shared = soldierHit.ToShared();
      player.WeaponHit(ref shared);
    }
    else
    {
      _mission.PlayerEvents?.TakeRound(soldierHit);
    }

    _logger.Information("Weapon", $"A guard's {weapon.ScriptId} hit the player in the {HumanDamage.ZoneName(struck.Zone)} ({HitsOnPlayer} of {Fired} round(s); {health.RemainingFraction:P0} left).");
    if (health.IsDead)
    {
      _logger.Information("Weapon", $"The player is DEAD after {HitsOnPlayer} hit(s) from {Fired} round(s), struck in zone {struck.Zone}; the death camera has pulled back.");
    }

    return health.IsDead;
  }

  private void SpawnStreak(PlayerCamera player, Vector3d from, Vector3d end, WeaponType weapon)
  {
    // Tracers need both the ballistics and the AI-tracer settings on. A segment of length 1e-6 or
    // less draws nothing, so there is no division by a near-zero length.
    if (!GameplayCVars.Ballistics.Value || !GameplayCVars.BallisticsAiTracers.Value)
    {
      return;
    }

    Vector3d vector = end - from;
    double length = vector.Length;
    if (length <= 1e-6)
    {
      return;
    }

    // The direction is the unit vector from the muzzle to the end point, and the ammunition is
    // looked up by the weapon's calibre or left null.
    player.Ballistics.SpawnVisual(from, new Vector3f((float)(vector.X / length), (float)(vector.Y / length), (float)(vector.Z / length)),
    end, weapon,
    _mission.AmmoTypes is { } ammo && ammo.TryGetByCalibre(weapon.CalibreId, out AmmoType type) ? type : null);
  }
}
