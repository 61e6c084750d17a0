using System;
using System.Collections.Generic;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Igi1.Weapons;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.Weapons.Ballistics;

namespace GarnoVik.Game.Igi1.Player;

/// <summary>
/// The player's shot, resolved against the world: the collision scanner's walls and terrain, the
/// characters, and the simulated rounds, grenades, missiles and launcher shells in flight. Each pass
/// finds the nearest intersection; a round may exit a surface, penetrate it, deflect off it or stop.
/// Wall marks are staged while the round travels and committed once it ends.
/// </summary>
internal sealed class PlayerShotResolver
{
    private readonly PlayerBody _body;

    private readonly IgiRandom _random;

    private readonly List<GunImpact> _impacts = new();

    private readonly BallisticSimulation _ballistics = new();

    private readonly GrenadeSimulation _grenades = new();

    private readonly MissileSimulation _missiles = new();

    private readonly M203Simulation _m203 = new();

    private readonly List<PendingMark> _pendingMarks = new();

    internal PlayerShotResolver(PlayerBody body, IgiRandom random)
    {
        _body = body;
        _random = random;
    }

    /// <summary>
    /// The wall strike decals.
    /// </summary>
    internal BulletMarks Marks { get; } = new(512);

    /// <summary>
    /// The zone of the last human struck, or -1 before any hit.
    /// </summary>
    internal int LastHumanZone { get; private set; } = -1;

    internal ObjectCollisionIndex? Walls { get; set; }

    /// <summary>
    /// The material table used for penetration and for wall marks.
    /// </summary>
    internal GameMaterialRegistry? Materials { get; set; }

    internal IReadOnlyList<GunImpact> Impacts => _impacts;

    internal BallisticSimulation Ballistics => _ballistics;

    internal GrenadeSimulation Grenades => _grenades;

    internal MissileSimulation Missiles => _missiles;

    internal M203Simulation M203 => _m203;

    /// <summary>
    /// The ray caster grenades and launcher shells sweep against; the body's walls when unset.
    /// </summary>
    internal WorldRayCast? GrenadeWalls { get; set; }

    internal WorldTraceCast? GrenadeTrace { get; set; }

    /// <summary>
    /// The missile's own sweep, used when no <see cref="MissileTrace"/> is set.
    /// </summary>
    internal WorldRayCast? MissileWalls { get; set; }

    /// <summary>
    /// The missile's own world tracer; when set, missiles are ticked against it.
    /// </summary>
    internal WorldTraceCast? MissileTrace { get; set; }

    internal HumanShot? Humans { get; set; }

    internal HumanRayCast? HumanProbes { get; set; }

    /// <summary>
    /// The grenades' proximity targets.
    /// </summary>
    internal HumanProximityCast? HumanProximityTargets { get; set; }

    internal Action<Vector3d>? GroundImpact { get; set; }

    internal Action<Vector3d>? Deflected { get; set; }

    internal int HumanHits { get; private set; }

    /// <summary>
    /// The caster the mark placement step answers with; null when there is no collision scanner.
    /// </summary>
    internal WorldRayCast? MarkProbe => Walls?.Caster();

    /// <summary>
    /// The trace over the scene terrain's entities.
    /// </summary>
    internal WorldTraceCast? TerrainTrace { get; set; }

    /// <summary>
    /// The camera's world-space eye and unit view ray. Null with the camera rig unregistered.
    /// </summary>
    internal (Vector3d origin, Vector3f direction)? AimConvergenceRay { get; set; }

    /// <summary>
    /// The projected convergence point along the aim ray; null when no ray is recorded.
    /// </summary>
    private Vector3d? ResolveAimConvergence()
    {
        var ray = AimConvergenceRay;
        if (ray is null)
        {
            return null;
        }

        return AimConvergence.Resolve(
            ray.Value.origin, ray.Value.direction, AimConvergenceReachInUnits,
            Walls?.Tracer(), TerrainTrace, HumanProbes);
    }

    /// <summary>
    /// The far end of the convergence ray, in world units.
    /// </summary>
    internal const double AimConvergenceReachInUnits = 1228800d;

    /// <summary>
    /// Knife reach in world units.
    /// </summary>
    internal const double KnifeReachInUnits = 8192d;

    /// <summary>
    /// The stab fan: the ray angles, in radians, about the view axis toward the side axis.
    /// </summary>
    internal static readonly float[] KnifeFanRadians = { -0.2617994f, -0.08726646f, 0.087266475f };

    internal void ClearImpacts()
    {
        _impacts.Clear();
    }

    /// <summary>
    /// Advance grenades, missiles, launcher shells and simulated rounds one frame; every round that
    /// strikes a human or a wall is recorded as an impact.
    /// </summary>
    internal void TickBallistics()
    {
        // Grenades and launcher shells fall back to the body's walls when no dedicated caster is
        // set.
        _grenades.Tick(GrenadeWalls ?? _body.Walls, HumanProximityTargets, GrenadeTrace);
        // A missile tracer, when present, takes precedence over any missile ray caster; it traces
        // walls, terrain and entities.
        if (MissileTrace is { } missileTrace)
        {
            _missiles.TickWithMissileContext(
                (shot, from, to, out hit) =>
                {
                    var request = new WorldTraceRequest(
                        from,
                        to,
                        WorldTraceMask.Walls | WorldTraceMask.Terrain | WorldTraceMask.Entities);
                    return missileTrace(in request, out hit);
                },
                HumanProbes);
        }
        else
        {
            // Missiles fall back first to their own caster, then the grenade caster, then the
            // body's walls.
            _missiles.Tick(MissileWalls ?? GrenadeWalls ?? _body.Walls, HumanProbes);
        }

        _m203.Tick(GrenadeWalls ?? _body.Walls, HumanProbes);

        // With no rounds in flight the ballistic step and its impact loop are skipped.
        if (_ballistics.Rounds.Count == 0)
        {
            return;
        }

        var wallRay = _body.Walls;
        _ballistics.Tick(
            wallRay,
            Humans,
            GameplayCVars.BallisticsGravity.Value,
            GameplayCVars.BallisticsDrag.Value,
            Walls?.Tracer(),
            BallisticEntryOf);

        foreach (var impact in _ballistics.Impacts)
        {
            if (impact.StruckHuman)
            {
                HumanHits++;
                LastHumanZone = impact.Human.Zone;
            }
            else if (impact.StruckWall)
            {
                GroundImpact?.Invoke(impact.Wall.Position);
                // Without a material table the wall impact is still reported but leaves no mark.
                if (Materials is { } materials)
                {
                    Marks.TryAdd(
                        impact.Wall,
                        BulletMarks.SurfaceOf(impact.Owner, impact.Placement),
                        materials,
                        !impact.Wall.IsExit,
                        impact.Wall.IsExit,
                        MarkProbe,
                        impact.Placement);
                }
            }

            // Every ballistic impact is recorded, including ones that struck neither a human nor a
            // wall.
            _impacts.Add(new GunImpact(
                impact.Position,
                impact.StruckHuman || impact.StruckWall,
                impact.RangeInUnits,
                impact.Owner,
                impact.Placement,
                impact.StruckHuman,
                impact.StruckWall ? impact.Wall : default,
                impact.Direction,
                false));
        }
    }

    /// <summary>
    /// The ballistic solver's per-surface answer: the entry outcome for the struck surface's
    /// material, or a drop when the material is unknown.
    /// </summary>
    private GunShotImpact BallisticEntryOf(
        BallisticRound round,
        in WorldRayHit surface,
        bool namedObject,
        Vector3d direction)
    {
        // Without the material or the table the simulated round is dropped on this surface.
        if (Materials is not { } registry || !registry.TryGet(surface.Material, out var material))
        {
            return GunShotImpact.Dropped;
        }

        return GunShotBallistics.ResolveEntry(
            round.Weapon.PenetrationPower,
            material,
            namedObject,
            GunShotBallistics.IncidenceRadians(direction, surface.Normal),
            false,
            _random.NextSingle);
    }

    /// <summary>
    /// Resolve one emitted round: advance the shot until a surface, a human or the gun's own range
    /// ends it, then commit the marks it left.
    /// </summary>
    internal void ResolveShot(GunProjectile shot, float damageFactor, WeaponCategory category, float penetrationPower)
    {
        var direction = new Vector3d(shot.Direction.X, shot.Direction.Y, shot.Direction.Z);
        var origin = shot.Origin;
        var remaining = shot.RangeInUnits;
        var deflected = false;

        // A surface is no penetration point once the round has left one.
        var leftASurface = false;

        // Staged marks belong to one round; clearing first keeps a previous round's marks out.
        _pendingMarks.Clear();
        TraceShot();
        // Marks are committed only after tracing, because placement depends on whether the round
        // deflected at any point.
        CommitMarks(deflected);

        void TraceShot()
        {
            // Bounded iteration — each pass either stops, deflects, or enters a surface.
            for (var pass = 0; pass < 10 && remaining > 0f; pass++)
            {
                var end = origin + (direction * remaining);
                var shotDirection = new Vector3f((float)direction.X, (float)direction.Y, (float)direction.Z);

                WorldTraceHit traceHit = default;
                var traced = Walls is { } scanner && scanner.TryTrace(
                    new WorldTraceRequest(origin, end, WorldTraceMask.Walls | WorldTraceMask.Terrain | WorldTraceMask.Entities),
                    ref traceHit);
                var wallHit = traced ? traceHit.RayHit : default;

                var human = default(HumanHit);
                var humanHit = Humans is { } humans
                    && humans(origin, end, damageFactor, category, traced ? wallHit.Distance : double.PositiveInfinity, pass > 0, out human)
                    && (!traced || human.Distance < wallHit.Distance);
                // A human that lets the round continue skips the wall logic for this pass; the
                // next pass recasts from the new origin.
                if (humanHit && TryPenetrateHuman(in human, shotDirection))
                {
                    continue;
                }

                // The human was struck but stopped the round, so the wall behind it is never
                // reached.
                if (humanHit)
                {
                    return;
                }

                // Open air: the round spends its whole remaining range and is reported at the end
                // point as a non-hit.
                if (!traced)
                {
                    _impacts.Add(new GunImpact(end, false, remaining, null, null, false, default(WorldRayHit), shotDirection, false));
                    return;
                }

                // Range is spent up to the surface before deciding anything, so every later
                // remaining <= 0 test sees the distance already travelled.
                remaining = GunShotBallistics.ConsumeRange(remaining, (float)wallHit.Distance);
                // An exit crossing is leaving a solid; it only marks the surface and carries on,
                // setting leftASurface so the next entry ends the round.
                if (wallHit.IsExit)
                {
                    RecordPendingMark(in wallHit, in traceHit, true);
                    leftASurface = true;
                    if (remaining <= 0f)
                    {
                        return;
                    }

                    origin = StepOff(wallHit.Position, direction);
                    continue;
                }

                GroundImpact?.Invoke(wallHit.Position);
                _impacts.Add(new GunImpact(wallHit.Position, true, remaining, traceHit.Owner, traceHit.Placement, false, wallHit, shotDirection, false));

                // A round that has already left a surface lands on the next one.
                if (leftASurface)
                {
                    RecordPendingMark(in wallHit, in traceHit, false);
                    return;
                }

                // An unknown material, or no table, means no penetration test; the round stops on
                // the surface.
                GameMaterial? entered = Materials is { } imported_materials
                                        && imported_materials.TryGet(wallHit.Material, out var declared)
                    ? declared
                    : null;
                if (entered is null || remaining <= 0f)
                {
                    RecordPendingMark(in wallHit, in traceHit, false);
                    return;
                }

                // The named-object flag is whether the trace reports an owner; the deflected flag
                // feeds earlier ricochets into the entry roll.
                var outcome = GunShotBallistics.ResolveEntry(
                    penetrationPower,
                    entered,
                    traceHit.Owner is not null,
                    GunShotBallistics.IncidenceRadians(direction, wallHit.Normal),
                    deflected,
                    _random.NextSingle);
                if (outcome == GunShotImpact.Deflected)
                {
                    deflected = true;
                    Deflected?.Invoke(wallHit.Position);
                    RecordPendingMark(in wallHit, in traceHit, false);
                    // The reflected direction is unit length, so remaining stays measured in world
                    // units along the new ray.
                    direction = Reflect(direction, wallHit.Normal);

                    // The reflected ray continues from the surface it just turned on.
                    origin = StepOff(wallHit.Position, direction);
                }
                else if (outcome == GunShotImpact.Dropped)
                {
                    RecordPendingMark(in wallHit, in traceHit, false);
                    return;
                }
                else
                {
                    // The ray continues from the entry point; the next pass casts it.
                    RecordPendingMark(in wallHit, in traceHit, false);
                    // The origin is stepped past the entry point so the next trace does not strike
                    // the same surface at zero distance.
                    origin = StepOff(wallHit.Position, direction);
                }
            }
        }

        // A human struck by the round: an exit crossing lets the round step past, an entry is
        // recorded as a hit and may then penetrate or deflect by the human's material.
        bool TryPenetrateHuman(in HumanHit human, Vector3f travel)
        {
            // Range to the human is spent first, as for walls.
            remaining = GunShotBallistics.ConsumeRange(remaining, (float)human.Distance);

            // Crossing out of a human is like a wall exit: the round steps on unless its range ran
            // out.
            if (human.IsExit)
            {
                leftASurface = true;
                if (remaining <= 0f)
                {
                    return false;
                }

                origin = StepOff(human.Position, direction);
                return true;
            }

            // An entry always counts as a hit before any penetration test, so a dropped round
            // still records the strike.
            HumanHits++;
            LastHumanZone = human.Zone;
            _impacts.Add(new GunImpact(human.Position, true, remaining, null, null, true, default(WorldRayHit), travel, false));

            // A negative material, a round already out of a surface, or no range left stops the
            // round in the human.
            if (leftASurface || remaining <= 0f || human.Material < 0)
            {
                return false;
            }

            if (Materials is not { } registry || !registry.TryGet(human.Material, out var material))
            {
                return false;
            }

            var outcome = GunShotBallistics.ResolveEntry(
                penetrationPower,
                material,
                true,
                GunShotBallistics.IncidenceRadians(direction, human.Normal),
                deflected,
                _random.NextSingle);
            if (outcome == GunShotImpact.Dropped)
            {
                return false;
            }

            if (outcome == GunShotImpact.Deflected)
            {
                deflected = true;
                Deflected?.Invoke(human.Position);
                direction = Reflect(direction, human.Normal);
            }

            // Both penetration and deflection step off the human's contact point, along the new
            // direction.
            origin = StepOff(human.Position, direction);
            return true;
        }

        // Stage a mark for the round; it is committed once the round ends.
        void RecordPendingMark(in WorldRayHit surface, in WorldTraceHit contact, bool exitCrossing)
        {
            // At most ten marks are staged per round, matching the pass cap; extra ones are
            // dropped silently.
            if (_pendingMarks.Count < 10)
            {
                _pendingMarks.Add(new PendingMark(surface, BulletMarks.SurfaceOf(in contact), exitCrossing, contact.Placement));
            }
        }
    }

    /// <summary>
    /// One mark travelling with its placement, held until the round ends.
    /// </summary>
    private readonly record struct PendingMark(WorldRayHit Hit, object? Surface, bool ExitCrossing, WorldPlacement Placement);

    /// <summary>
    /// Flush the round's staged marks into the mark pool. A deflected round places none of them
    /// inside their boxes; otherwise only a final exit mark is placed outside its box.
    /// </summary>
    private void CommitMarks(bool deflected)
    {
        // The staged marks are still discarded so they cannot leak into the next round.
        if (Materials is not { } materials)
        {
            // Without the material table there is no surface to mark.
            _pendingMarks.Clear();
            return;
        }

        for (var i = 0; i < _pendingMarks.Count; i++)
        {
            var mark = _pendingMarks[i];
            // A mark is placed inside its box unless the round deflected; on an undeflected round,
            // only the last staged mark, and only when it is an exit crossing, goes outside.
            // Example: three staged marks entry, exit, exit give in-box true, true, false.
            var in_box = !deflected && (i < _pendingMarks.Count - 1 || !mark.Hit.IsExit);
            Marks.TryAdd(mark.Hit, mark.Surface, materials, in_box, mark.ExitCrossing, MarkProbe, mark.Placement);
        }

        _pendingMarks.Clear();
    }

    /// <summary>
    /// The blade ray's direction along the fan angle: the view forward rotated by cos/sin of the
    /// angle toward its side axis.
    /// </summary>
    internal static Vector3d KnifeBladeDirection(Vector3f forward, Vector3f right, float angle)
    {
        // Forward and right are expected to be unit and perpendicular for the result to be unit
        // length. Example: angle -0.2617994 (about 15 degrees) gives about 0.966 forward plus
        // 0.259 right.
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        return new Vector3d(
            (cos * forward.X) - (sin * right.X),
            (cos * forward.Y) - (sin * right.Y),
            (cos * forward.Z) - (sin * right.Z));
    }

    /// <summary>
    /// The melee sweep: each fan ray is cast to the knife's reach, stopping at the first wall. The
    /// first human struck ends the stab; otherwise the first wall struck, or the open-air end of the
    /// forward ray, is reported.
    /// </summary>
    private void ResolveStab(GunProjectile shot, Vector3f right, float damageFactor, WeaponCategory category)
    {
        var forward = shot.Direction;
        var origin = shot.Origin;
        var reach = (float)KnifeReachInUnits;
        GunImpact? first_hit = null;
        foreach (var angle in KnifeFanRadians)
        {
            // Positive angles swing toward negative right because of the minus sign, so this fan
            // leans to the right of the view.
            var direction = KnifeBladeDirection(forward, right, angle);
            var end = origin + (direction * KnifeReachInUnits);
            var travel = new Vector3f((float)direction.X, (float)direction.Y, (float)direction.Z);

            WorldTraceHit walls = default;
            var beyondWall = Walls is { } knife_scanner
                && knife_scanner.TryTrace(
                    new WorldTraceRequest(origin, end, WorldTraceMask.Walls | WorldTraceMask.Terrain | WorldTraceMask.Entities), ref walls);
            // The human probe stops at the wall, so a human behind a wall is not stabbed through
            // it.
            var alongEnd = beyondWall ? walls.Position : end;
            var human = default(HumanHit);
            // Passing infinity as the bound and true as the continuation flag leaves the wall
            // limit to alongEnd.
            if (Humans is { } humans && humans(origin, alongEnd, damageFactor, category, double.PositiveInfinity, true, out human)
                && !human.IsExit)
            {
                HumanHits++;
                LastHumanZone = human.Zone;
                _impacts.Add(new GunImpact(human.Position, true, reach, null, null, true, default(WorldRayHit), travel, true));
                return;
            }

            // Only the first wall struck across the fan is kept; it reports only if no ray meets a
            // human.
            if (beyondWall && first_hit is null)
            {
                first_hit = new GunImpact(walls.Position, true, reach, walls.Owner, walls.Placement, false, walls.RayHit, travel, true);
            }
        }

        // No fan ray met a human: the first wall struck, or the forward ray's end, reports.
        _impacts.Add(first_hit ?? new GunImpact(origin + (new Vector3d(forward.X, forward.Y, forward.Z) * KnifeReachInUnits), false, reach, null, null, false, default(WorldRayHit), forward, true));
    }

    /// <summary>
    /// The reflection about the struck surface's unit normal, renormalized.
    /// </summary>
    internal static Vector3d Reflect(Vector3d direction, Vector3f normal)
    {
        var dot = (direction.X * normal.X) + (direction.Y * normal.Y) + (direction.Z * normal.Z);
        var y = new Vector3d(
            direction.X - (2.0 * dot * normal.X),
            direction.Y - (2.0 * dot * normal.Y),
            direction.Z - (2.0 * dot * normal.Z));

        var length = Math.Sqrt((y.X * y.X) + (y.Y * y.Y) + (y.Z * y.Z));
        // A degenerate reflection keeps the incoming direction.
        return length > 0d ? new Vector3d(y.X / length, y.Y / length, y.Z / length) : direction;
    }

    /// <summary>
    /// Each continuation starts 20.48 world units beyond the contact point along the travel
    /// direction; this distance is not deducted from remaining.
    /// </summary>
    private static Vector3d StepOff(Vector3d position, Vector3d direction) =>
        new(position.X + (direction.X * 20.48f), position.Y + (direction.Y * 20.48f), position.Z + (direction.Z * 20.48f));
}
