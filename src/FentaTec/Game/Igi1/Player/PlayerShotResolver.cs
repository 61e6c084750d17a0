using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Weapons;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Player;

/// <summary>Round-by-round ballistics for the player's held gun. Each round marches
/// along its ray: a human takes damage and may stop it, a grenade absorbs it, and a
/// wall either stops, passes or deflects it by its material and the gun's
/// penetration power. One impact per actual hit is collected for the shot flash,
/// and every wall crossing is offered to BulletMarks once the round has settled.
/// Thrown grenades, laid mines, missiles and M203 shells are handed to their
/// simulations.</summary>
internal sealed class PlayerShotResolver
{
  private readonly PlayerBody _body;
  private readonly IgiRandom _random;

  private Matrix3f? _heldWeaponFrame;

  /// <summary>How far the aim-convergence probe reaches.</summary>
  internal const double AimConvergenceReachInUnits = 1.2288e+06;

  private bool _projectilesDue;

  /// <summary>How far a knife stab reaches.</summary>
  internal const double KnifeReachInUnits = 8192d;

  private readonly List<GunImpact> _impacts = [];
  private readonly GrenadeSimulation _grenades = new();
  private readonly MissileSimulation _missiles = new();
  private readonly M203Simulation _m203 = new();
  private readonly List<PendingMark> _pendingMarks = [];

  /// <summary>
  /// A BulletMarks.TryAdd call the resolver has taken but not yet committed.
  /// ResolveShot collects these while the round is still live and commits them
  /// all once it has settled.
  /// </summary>
  private readonly record struct PendingMark(
    WorldRayHit Hit,
    object? Surface,
    bool ExitCrossing,
    WorldPlacement? Placement);

  /// <summary>Collected hole sites.</summary>
  internal BulletMarks Marks { get; } = new(512);

  /// <summary>Body zone of the last human struck.</summary>
  internal int LastHumanZone { get; private set; } = -1;

  private readonly List<(GunProjectile Shot, float DamageFactor, WeaponCategory Category, float Penetration)> _pendingRounds = [];

  internal PlayerShotResolver(PlayerBody body, IgiRandom random)
  {
    _body = body;
    _random = random;
  }

  /// <summary>Structural wall collider the rounds are traced against.</summary>
  internal ObjectCollisionIndex? Walls { get; set; }
  internal GameMaterialRegistry? Materials { get; set; }

  /// <summary>Impacts the rounds struck this tick.</summary>
  internal IReadOnlyList<GunImpact> Impacts => _impacts;

  internal GrenadeSimulation Grenades => _grenades;
  internal MissileSimulation Missiles => _missiles;
  internal M203Simulation M203 => _m203;

  internal WorldRayCast? GrenadeWalls { get; set; }
  internal WorldTraceCast? GrenadeTrace { get; set; }
  internal Func<WorldTraceHit, bool>? MineSurfaceRefused { get; set; }
  internal Func<string, (float Mass, Vector3f LocalCenter)>? MineModel { get; set; }
  internal WorldRayCast? MissileWalls { get; set; }
  internal WorldTraceCast? MissileTrace { get; set; }
  internal HumanShot? Humans { get; set; }
  internal HumanRayCast? HumanProbes { get; set; }
  internal HumanProximityCast? HumanProximityTargets { get; set; }
  internal Action<Vector3d>? GroundImpact { get; set; }
  internal Action<Vector3d>? Deflected { get; set; }
  internal int HumanHits { get; private set; }
  internal WorldRayCast? MarkProbe => Walls?.Caster();
  internal WorldTraceCast? TerrainTrace { get; set; }
  internal (Vector3d Origin, Vector3f Direction)? AimConvergenceRay { get; set; }

  private Vector3d? ResolveAimConvergence()
  {
    if (AimConvergenceRay is not { } ray) return null;
    return AimConvergence.Resolve(ray.Origin, ray.Direction, AimConvergenceReachInUnits,
      Walls?.Tracer(), TerrainTrace, HumanProbes);
  }

  internal void ClearImpacts() => _impacts.Clear();

  /// <summary>
  /// Plants a proximity mine on the ground ahead of the eye. Refused when there is
  /// no ground within the weapon's range, when a human stands nearer than the
  /// ground along the probe, or when the surface itself is refused.
  /// </summary>
  private bool LayMine(MinePlacementRequest placement, WeaponType weapon)
  {
    // The grenade trace is preferred; without it the grenade ray cast is wrapped as a trace whose
    // hits count as ground impacts.
    WorldTraceCast? cast = GrenadeTrace ?? (GrenadeWalls is { } ahead
      ? WorldTrace.FromRayCast(ahead, WorldTraceHitKind.Terrain)
      : null);
    if (cast is null) return false;
    // EffectiveRange is scaled by 4096 to give units, the same factor the turbo missile aim uses.
    float range = weapon.EffectiveRange * 4096f;
    Vector3f aim = placement.Direction;
    float dx = range * aim.X;
    float dy = range * aim.Y;
    Vector3d eye = placement.Eye;
    Vector3d end = new(dx + eye.X, dy + eye.Y, (double)range * aim.Z + eye.Z);
    WorldTraceCast probe = cast;
    if (!probe(new WorldTraceRequest(eye, end, WorldTraceMask.All, null, null, false, false, null, false),
        out WorldTraceHit hit))
      return false;

    // A mine can't be laid on someone standing nearer than the ground.
    HumanRayCast? humans = HumanProbes;
    // A human at exactly the ground's distance also refuses the mine.
    if (humans is not null && humans(eye, end, out HumanHit human) &&
        human.Distance <= hit.Distance)
      return false;

    if (MineSurfaceRefused?.Invoke(hit) == true) return false;

    Vector3f n = hit.Normal;
    // A zero normal is left as it is rather than divided by zero.
    if (n.X != 0f || n.Y != 0f || n.Z != 0f)
    {
      double inv = 1.0 / Math.Sqrt((double)n.X * n.X + (double)n.Y * n.Y + (double)n.Z * n.Z);
      n = new Vector3f((float)(n.X * inv), (float)(n.Y * inv), (float)(n.Z * inv));
    }

    // These defaults hold unless the weapon's config overrides each tag on its own.
    float fuse = 2f;
    float disarm = 0.5f;
    float trigger = 1.5f;
    float blast = 3f;
    WeaponConfigTask? config = weapon.RetailConfig;
    if (config is not null)
    {
      if (WeaponConfigRegistry.TryGetRealTag(config,
        "Proximitymine - Time before arming (seconds)", out float t))
        fuse = t;
      if (WeaponConfigRegistry.TryGetRealTag(config,
        "Proximitymine - Countdown time (seconds)", out t))
        disarm = t;
      if (WeaponConfigRegistry.TryGetRealTag(config,
        "Proximitymine - Activate radius (meters)", out t))
        trigger = t;
      if (WeaponConfigRegistry.TryGetRealTag(config,
        "Proximitymine - Explosion radius (meters)", out t))
        blast = t;
    }

    (float mass, Vector3f localCenter) = MineModel?.Invoke(weapon.GunModel)
      ?? (0f, default(Vector3f));
    _grenades.Lay(new PlacedMine(
      hit.Position,
      M203Physics.LaunchOrientation(n),
      weapon.GunModel,
      fuse, disarm, trigger, blast, placement.Remote,
      mass,
      localCenter));
    return true;
  }

  internal void Fire(PlayerWeapons weapons, HumanView view, bool scoped)
  {
    // The frame from the previous Fire is used for thrown grenades; on the first call the current
    // frame stands in. It is then updated for the next call.
    Matrix3f heldFrame = _heldWeaponFrame ?? view.HeldWeapon.Rotation;
    _heldWeaponFrame = view.HeldWeapon.Rotation;
    if (weapons.InHand?.Weapon.Category == WeaponCategory.Binocular) return;

    Matrix3f aim = view.EyeOrientation;
    Vector3f forward = new(aim.M12, aim.M22, aim.M32);
    Vector3f right = new(aim.M11, aim.M21, aim.M31);
    Vector3f up = new(aim.M13, aim.M23, aim.M33);
    AimBasis.Converge(view.Eye, ResolveAimConvergence(), ref forward, ref right, ref up);
    // Scoped fire passes 0.05 instead of 1 to ResolveFire. When ResolveFire refuses the shot, the
    // only other action taken is laying a mine.
    if (!weapons.ResolveFire(view.Eye, forward, right, up, scoped ? 0.05f : 1f))
    {
      if (weapons.MinePlacement is { } placement && weapons.InHand?.Weapon is { } mineWeapon &&
          LayMine(placement, mineWeapon))
        weapons.MineLaid();
      return;
    }

    // M203 shells replace ordinary rounds for this shot; if any spawn is refused, one shot is
    // refunded.
    if (weapons.M203Shots.Count > 0)
    {
      bool refused = false;
      for (int i = 0; i < weapons.M203Shots.Count; i++)
      {
        M203Projectile shell = weapons.M203Shots[i];
        refused |= !_m203.Spawn(in shell);
      }
      if (refused) weapons.RefundRejectedSimulationShot();
      return;
    }

    float damageFactor = weapons.InHand?.Weapon.DamageFactor ?? 0f;
    WeaponCategory category = weapons.InHand?.Weapon.Category ?? default;
    WeaponType? projectileWeapon = weapons.InHand?.Weapon;
    if (projectileWeapon is not null && projectileWeapon.Category == WeaponCategory.Grenade)
    {
      // Model 137_01_1 is the cluster grenade; every other model is a frag.
      GrenadeExplosionType type = string.Equals(projectileWeapon.GunModel, "137_01_1",
        StringComparison.OrdinalIgnoreCase) ? GrenadeExplosionType.Flashbang : GrenadeExplosionType.Normal;
      // Every thrown grenade in this shot gets the same velocity, scaled along the aimed forward
      // axis by the throw speed the charge ticks produce.
      double speed = PlayerWeapons.ThrowSpeedUnitsPerTick(projectileWeapon.MuzzleVelocity,
        weapons.ThrowChargeTicks);
      Vector3f velocity = new((float)(speed * forward.X),
        (float)(speed * forward.Y), (float)(speed * forward.Z));
      // Full damage out to the explosion radius, thinning over the falloff,
      // with the damage factor applied to every victim.
      float overthrowRadius = 7f, overthrowFalloff = 4f, factor = 1.3f;
      WeaponConfigTask? config = projectileWeapon.RetailConfig;
      if (config is not null)
      {
        if (WeaponConfigRegistry.TryGetRealTag(config,
          "Grenade - Explosion radius (meters)", out float t))
          overthrowRadius = t;
        if (WeaponConfigRegistry.TryGetRealTag(config,
          "Grenade - Explosion falloff (meters)", out t))
          overthrowFalloff = t;
        if (WeaponConfigRegistry.TryGetRealTag(config,
          "Grenade - Explosion damage factor", out t))
          factor = t;
      }
      foreach (GunProjectile shot in weapons.Shots)
        _grenades.SpawnWithVelocity(shot.Origin, velocity, type, 120, overthrowRadius,
          overthrowFalloff, factor, heldFrame);
      return;
    }

    WeaponType? missileType = weapons.InHand?.Weapon;
    if (missileType is not null &&
        string.Equals(missileType.Projectile.TypeName, "TASKTYPE_MISSILE", StringComparison.Ordinal))
    {
      bool refused = false;
      foreach (GunProjectile shot in weapons.Shots)
      {
        MissileType missile = MissileFlight.TypeForLauncher(missileType);
        // Turbo and multi-angle missiles aim at a fixed point 4096 units ahead; other missiles aim
        // at the end of the shot's full range.
        Vector3d to = missile == MissileType.MissileAntiTank || missile == MissileType.MissileBallistic
          ? shot.Origin + new Vector3d(shot.Direction.X * 4096f,
              shot.Direction.Y * 4096f,
              shot.Direction.Z * 4096f)
          : shot.Origin + new Vector3d(shot.Direction.X * shot.RangeInUnits,
              shot.Direction.Y * shot.RangeInUnits, shot.Direction.Z * shot.RangeInUnits);
        // The magazine cost is already paid; a rejected launch is refunded.
        refused |= !_missiles.Spawn(shot.Origin, to, missile,
          MissileFlight.LaunchSpeedMetresPerSecond(missileType), shot.Direction,
          string.IsNullOrWhiteSpace(missileType.Projectile.Text) ? "110_02_1" : missileType.Projectile.Text,
          null, null, missileType.WeaponId, missileType.MuzzleVelocity);
      }
      if (refused) weapons.RefundRejectedSimulationShot();
      return;
    }

    WeaponType? weaponType = weapons.InHand?.Weapon;
    foreach (GunProjectile shot in weapons.Shots)
    {
      if (category == WeaponCategory.Knife)
        ResolveStab(shot, right, damageFactor, category);
      else
        MarchOrDefer(shot, damageFactor, category, weaponType?.PenetrationPower ?? 0f,
          weapons.InHand?.Gun.MadeAtRunTime == true);
    }
  }

  /// <summary>
  /// When on, rounds are queued and resolved later by RunDeferredRounds instead
  /// of as soon as they are fired.
  /// </summary>
  internal bool RoundsRunByLevel { get; set; }

  /// <summary>
  /// Whether the first round of the pending batch was queued from the tail.
  /// </summary>
  internal bool PendingRoundsAtTail { get; private set; }

  private void MarchOrDefer(GunProjectile shot, float damageFactor, WeaponCategory category, float penetration, bool atTail)
  {
    if (!RoundsRunByLevel)
    {
      ResolveShot(shot, damageFactor, category, penetration);
      return;
    }
    // Only the first round of a batch decides PendingRoundsAtTail; later rounds don't change it
    // until RunDeferredRounds resets it.
    if (_pendingRounds.Count == 0) PendingRoundsAtTail = atTail;
    _pendingRounds.Add((shot, damageFactor, category, penetration));
  }

  internal void RunDeferredRounds()
  {
    for (int i = 0; i < _pendingRounds.Count; i++)
    {
      (GunProjectile shot, float damageFactor, WeaponCategory category, float penetration) = _pendingRounds[i];
      ResolveShot(shot, damageFactor, category, penetration);
    }
    _pendingRounds.Clear();
    PendingRoundsAtTail = false;
  }

  /// <summary>
  /// A turret's own rounds, resolved through the same path as the held weapon's,
  /// always queued from the tail.
  /// </summary>
  internal void ResolveMountedRounds(IReadOnlyList<GunProjectile> shots, WeaponType weapon)
  {
    foreach (GunProjectile shot in shots)
      MarchOrDefer(shot, weapon.DamageFactor, weapon.Category, weapon.PenetrationPower, atTail: true);
  }

  /// <summary>
  /// When on, the grenade, missile and M203 tick is deferred until
  /// RunDeferredProjectiles or RunProjectilesByLevel runs it.
  /// </summary>
  internal bool ProjectilesRunByLevel { get; set; }

  internal void TickProjectiles()
  {
    // With level-run projectiles, this only marks a step as due, so the step runs once when the
    // level asks for it.
    if (ProjectilesRunByLevel) _projectilesDue = true;
    else StepProjectiles();
  }

  internal bool RunDeferredProjectiles()
  {
    if (!_projectilesDue) return false;
    _projectilesDue = false;
    StepProjectiles();
    return true;
  }

  internal bool RunProjectilesByLevel()
  {
    if (!ProjectilesRunByLevel) return false;
    // This runs the step even when no tick marked it due, and clears the flag so
    // RunDeferredProjectiles won't run it again.
    _projectilesDue = false;
    StepProjectiles();
    return true;
  }

  private void StepProjectiles()
  {
    _grenades.Tick(GrenadeWalls ?? _body.Walls);
    // A missile trace, when set, is used in place of the plain missile ray cast; otherwise the
    // walls fall back from missile to grenade to body walls.
    if (MissileTrace is { } missileTrace)
      _missiles.TickWithMissileContext(
        (LiveMissile missile, Vector3d from, Vector3d to, out WorldTraceHit hit) =>
          missileTrace(new WorldTraceRequest(from, to, WorldTraceMask.All, null, null, false, false, null, false),
            out hit),
        HumanProbes);
    else _missiles.Tick(MissileWalls ?? GrenadeWalls ?? _body.Walls, HumanProbes);
    _m203.Tick(GrenadeWalls ?? _body.Walls, HumanProbes);
  }

  /// <summary>
  /// Runs one round along its ray: the structural walls, a live grenade and the
  /// human models are probed each step, the nearest hit takes the round, and the
  /// collected bullet marks are committed once it has settled.
  /// </summary>
  internal void ResolveShot(GunProjectile shot, float damageFactor, WeaponCategory category, float penetrationPower)
  {
    Vector3d direction = new(shot.Direction.X, shot.Direction.Y, shot.Direction.Z);
    Vector3d origin = shot.Origin;
    float remaining = shot.RangeInUnits;
    bool deflected = false;
    bool leftASurface = false;

    // The mark list is shared across shots, so it is emptied first; CommitMarks also clears it, so
    // this matters only if a previous commit was skipped.
    _pendingMarks.Clear();
    March();
    // Marks are committed only after March returns, so the deflected flag passed here covers the
    // whole flight, including a deflection that happened after a mark was queued.
    CommitMarks(deflected);

    void March()
    {
      // At most ten hits per round, so a round bouncing or passing between surfaces can't loop
      // forever; the march also ends once the range is spent.
      for (int hits = 0; hits < 10 && remaining > 0f; hits++)
      {
        Vector3d end = origin + direction * remaining;
        Vector3f travel = new((float)direction.X, (float)direction.Y, (float)direction.Z);
        WorldTraceHit trace_hit = default;
        bool worldHit = Walls is not null &&
          Walls.TryTrace(new WorldTraceRequest(origin, end, WorldTraceMask.All, null, null, false, false, null, false),
            out trace_hit);
        WorldRayHit hit = worldHit ? trace_hit.RayHit : default;
        // The grenade counts only when it lies nearer than the wall hit, or when no wall was hit
        // at all.
        bool grenadeHit = _grenades.TryStrike(origin, end, out double grenadeDistance,
          out object? struckGrenade) && (!worldHit ||
          grenadeDistance < hit.Distance);
        // The grenade wins over a wall or terrain it overlaps.
        if (grenadeHit) worldHit = false;
        HumanHit human = default;
        // The human probe is given the nearest other blocker as its cap, or infinity when nothing
        // else was struck, and is told whether this is a repeat step after an earlier hit.
        bool humanHit = Humans?.Invoke(origin, end, damageFactor, category,
          worldHit ? hit.Distance : grenadeHit ? grenadeDistance : double.PositiveInfinity,
          hits > 0, out human) == true &&
          (!worldHit || human.Distance < hit.Distance) &&
          (!grenadeHit || human.Distance < grenadeDistance);
        // ApplyHumanHit returning false means the body stopped the round; returning true means the
        // origin has already moved past it, so the loop goes straight on.
        if (!humanHit || !ApplyHumanHit(in human, travel))
        {
          // A human hit that stopped the round ends the march here, before any grenade or wall in
          // the same step is considered.
          if (humanHit) return;
          if (grenadeHit)
          {
            // A round stopped by a grenade ends there.
            GrenadeSimulation.Strike(struckGrenade, damageFactor);
            Vector3d grenadeEnd = origin + direction * grenadeDistance;
            _impacts.Add(new GunImpact(grenadeEnd, false, remaining, null, null, false, default, travel, false));
            return;
          }
          if (!worldHit)
          {
            _impacts.Add(new GunImpact(end, false, remaining, null, null, false, default, travel, false));
            return;
          }

          // Range is spent up to the hit distance before anything else, so later steps only trace
          // what remains.
          remaining = GunShotBallistics.ConsumeRange(remaining, (float)hit.Distance);

          // An exit crossing gives no impact flash or ground effect; it is queued as a mark and
          // the round moves on from just past it.
          if (hit.IsExit)
          {
            RegisterBulletMark(in hit, in trace_hit, true);
            leftASurface = true;
            if (remaining <= 0f) return;
            origin = StepOff(hit.Position, direction);
            continue;
          }

          GroundImpact?.Invoke(hit.Position);
          _impacts.Add(new GunImpact(hit.Position, true, remaining, trace_hit.Owner,
            trace_hit.Placement, false, hit, travel, false));

          // Once a round has come out of a surface, the next entry always stops it without any
          // material check.
          if (leftASurface)
          {
            RegisterBulletMark(in hit, in trace_hit, false);
            return;
          }

          GameMaterial? material = Materials is { } registry &&
            registry.TryGet(hit.Material, out GameMaterial found) ? found : null;
          // An unknown material, or a round with no range left, stops at the surface.
          if (material is null || remaining <= 0f)
          {
            RegisterBulletMark(in hit, in trace_hit, false);
            return;
          }

          // The surface's material and the gun's penetration power decide
          // whether the round stops, passes or comes off.
          GunShotImpact impact = GunShotBallistics.ResolveEntry(penetrationPower, material,
            trace_hit.Owner is not null, GunShotBallistics.IncidenceRadians(direction, hit.Normal),
            deflected, _random.NextSingle);
          if (impact == GunShotImpact.Deflected)
          {
            deflected = true;
            Deflected?.Invoke(hit.Position);
            RegisterBulletMark(in hit, in trace_hit, false);
            // Reflect keeps the old direction when the reflected vector has zero length, so
            // StepOff still moves the origin off the surface.
            direction = Reflect(direction, hit.Normal);
            origin = StepOff(hit.Position, direction);
            continue;
          }

          if (impact == GunShotImpact.Stopped)
          {
            RegisterBulletMark(in hit, in trace_hit, false);
            return;
          }

          // The round enters the surface and carries on to its far side.
          RegisterBulletMark(in hit, in trace_hit, false);
          origin = StepOff(hit.Position, direction);
        }
      }
    }

    // One human hit: an exit advances the round past the body; an entry damages
    // the body and lets the round carry on only when its material is passed or
    // deflects it.
    bool ApplyHumanHit(in HumanHit human, Vector3f travel)
    {
      // Human hits consume range the same way wall hits do, measured from the current origin.
      remaining = GunShotBallistics.ConsumeRange(remaining, (float)human.Distance);

      if (human.IsExit)
      {
        leftASurface = true;
        if (remaining <= 0f) return false;
        origin = StepOff(human.Position, direction);
        return true;
      }

      HumanHits++;
      LastHumanZone = human.Zone;
      _impacts.Add(new GunImpact(human.Position, true, remaining, null, null, true, default, travel, false));
      // A body hit always records an impact, but the round goes on only if it hasn't already left
      // a surface, still has range, and the body's material is known.
      if (leftASurface || remaining <= 0f || human.Material < 0 || Materials is not { } materials ||
        !materials.TryGet(human.Material, out GameMaterial material))
        return false;

      GunShotImpact impact = GunShotBallistics.ResolveEntry(penetrationPower, material, true,
        GunShotBallistics.IncidenceRadians(direction, human.Normal), deflected,
        _random.NextSingle);
      if (impact == GunShotImpact.Stopped) return false;
      if (impact == GunShotImpact.Deflected)
      {
        deflected = true;
        Deflected?.Invoke(human.Position);
        direction = Reflect(direction, human.Normal);
      }

      origin = StepOff(human.Position, direction);
      return true;
    }

    // Queues one surface crossing until the round has settled, at most ten per shot.
    void RegisterBulletMark(in WorldRayHit surface, in WorldTraceHit contact, bool exitCrossing)
    {
      // The cap of ten matches the march's hit limit; further crossings are dropped silently.
      if (_pendingMarks.Count >= 10) return;
      _pendingMarks.Add(new PendingMark(surface, BulletMarks.SurfaceOf(in contact), exitCrossing, contact.Placement));
    }
  }

  private void CommitMarks(bool deflected)
  {
    if (Materials is not { } materials)
    {
      _pendingMarks.Clear();
      return;
    }
    for (int i = 0; i < _pendingMarks.Count; i++)
    {
      PendingMark mark = _pendingMarks[i];
      // A mark is anchored only when the round never deflected, and the last mark is left
      // unanchored when it is an exit crossing, since nothing past it confirms the round stayed in
      // a surface.
      bool anchored = !deflected && (i < _pendingMarks.Count - 1 || !mark.Hit.IsExit);
      Marks.TryAdd(mark.Hit, mark.Surface, materials, anchored, mark.ExitCrossing, MarkProbe, mark.Placement);
    }
    _pendingMarks.Clear();
  }

  internal static Vector3d KnifeBladeDirection(Vector3f forward, Vector3f right, float angle)
  {
    double cos = Math.Cos(angle);
    double sin = Math.Sin(angle);
    // Positive angles turn the blade away from the right axis, since the right vector is
    // subtracted.
    return new Vector3d(cos * forward.X - sin * right.X, cos * forward.Y - sin * right.Y,
      cos * forward.Z - sin * right.Z);
  }

  /// <summary>A knife stab sweeps a fan of blade rays: the first human reached
  /// takes it, otherwise the first wall struck, otherwise the air ahead.</summary>
  private void ResolveStab(GunProjectile shot, Vector3f right, float damageFactor, WeaponCategory category)
  {
    Vector3f forward = shot.Direction;
    Vector3d origin = shot.Origin;
    float reach = (float)KnifeReachInUnits;
    GunImpact? wallImpact = null;
    // Blades are tried in fan order; the first human reached ends the stab, and only the first
    // wall hit is kept as a fallback.
    foreach (float angle in KnifeFanRadians)
    {
      Vector3d blade = KnifeBladeDirection(forward, right, angle);
      Vector3d tip = origin + blade * KnifeReachInUnits;
      Vector3f travel = new((float)blade.X, (float)blade.Y, (float)blade.Z);
      WorldTraceHit contact = default;
      bool worldHit = Walls is not null &&
        Walls.TryTrace(new WorldTraceRequest(origin, tip, WorldTraceMask.All, null, null, false, false, null, false),
          out contact);
      // The human probe is cut short at the wall, so a knife can't reach someone behind it.
      Vector3d end = worldHit ? contact.Position : tip;
      if (Humans is { } humans &&
          humans(origin, end, damageFactor, category, double.PositiveInfinity, true, out HumanHit human) &&
          !human.IsExit)
      {
        HumanHits++;
        LastHumanZone = human.Zone;
        _impacts.Add(new GunImpact(human.Position, true, reach, null, null, true, default, travel, true));
        return;
      }
      if (worldHit && wallImpact is null)
        wallImpact = new GunImpact(contact.Position, true, reach, contact.Owner, contact.Placement, false,
          contact.RayHit, travel, true);
    }
    // With no human or wall struck, the impact lands at full reach straight ahead, not along any
    // blade.
    _impacts.Add(wallImpact ?? new GunImpact(
      origin + new Vector3d(forward.X, forward.Y, forward.Z) * KnifeReachInUnits,
      false, reach, null, null, false, default, forward, true));
  }

  internal static Vector3d Reflect(Vector3d direction, Vector3f normal)
  {
    double dot = direction.X * normal.X + direction.Y * normal.Y + direction.Z * normal.Z;
    Vector3d reflected = new(direction.X - 2d * dot * normal.X, direction.Y - 2d * dot * normal.Y,
      direction.Z - 2d * dot * normal.Z);
    double length = Math.Sqrt(reflected.X * reflected.X + reflected.Y * reflected.Y + reflected.Z * reflected.Z);
    if (!(length > 0d)) return direction;
    return new Vector3d(reflected.X / length, reflected.Y / length, reflected.Z / length);
  }

  private static Vector3d StepOff(Vector3d position, Vector3d direction) =>
    new(position.X + direction.X * 20.48f, position.Y + direction.Y * 20.48f,
      position.Z + direction.Z * 20.48f);

  /// <summary>Blade angles of a knife stab's fan, in radians.</summary>
  internal static readonly float[] KnifeFanRadians = [-0.2617994f, -0.08726646f, 0.087266475f];
}
