/*
 * Works out how high a helicopter should sit above whatever is beneath it, and holds it there.
 * TryFindSupportHeight combines a terrain height query with a downward object trace through the
 * collision index, and can fall back to deep probes from far above. TryGetLandingHeight adds a
 * per-vehicle rest offset to that support height. RestCollisionHelisOnSupport measures and stores
 * each collision-enabled "Heli" task's rest offset from its origin position and parks it there,
 * while KeepHelicopterAboveGround clamps a moving transform to that rest plane, latches terminal
 * landings and writes contact logs once per contact. Distances are in units of 1/4096 m, as
 * FormatMetres shows.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

// @spec spec/world/physics_authority.md § Ground support
// @spec spec/world/unified_ground_authority.md § Vehicle Support Query
// Owns support-height resolution, rest-offset measurement, and ground-contact clamping
// for helicopters.

internal sealed class VehicleGroundSupport
{
    // 1/64 m ground-contact tolerance.
    private const double GroundContactToleranceUnits = 64d;

    /// <summary>
    /// Supplies terrain, collision index, task transforms, logger, notes and tick; every query
    /// reads it at call time, so terrain or index changes between calls are seen.
    /// </summary>
    private readonly LevelMotionContext _context;

    public VehicleGroundSupport(LevelMotionContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Measures the rest offset of a vehicle above its support, or NaN if there is no support.
    /// </summary>
    internal double MeasureGroundRestOffset(Vector3d authoredPosition, GameTask? ignoredOwner = null)
    {
        // Deep recovery is off, so only the near terrain query and the near object cast can supply
        // support here.
        if (!TryFindSupportHeight(authoredPosition, ignoredOwner, allowDeepRecovery: false, out double restHeight))
        {
            return double.NaN;
        }
        // A position below its support would give a negative offset; it is clamped to zero, e.g. Z
        // 8192 over support 10000 yields 0, not -1808.
        var offset = authoredPosition.Z - restHeight;
        return Math.Max(0d, offset);
    }

    /// <summary>
    /// Half the airframe height converted to units, e.g. Dimensions.Z of 3 gives 1.5 * 4096 = 6144;
    /// Math.Max keeps a negative dimension from producing a negative floor.
    /// </summary>
    internal static double DefaultGroundRestOffset(HelicopterPhysicsDefinition physics)
        => Math.Max(0d, physics.Dimensions.Z / 2f * 4096d);

    /// <summary>
    /// The cap is the larger of 16384 units (4 m) and twice the height in units, e.g. Z of 3 caps
    /// at 24576 while Z of 1 caps at 16384; NaN is never plausible.
    /// </summary>
    internal static bool IsPlausibleGroundRestOffset(double measured, HelicopterPhysicsDefinition physics)
        => !double.IsNaN(measured)
           && measured <= Math.Max(16384d, physics.Dimensions.Z * 2f * 4096d);

    private static string FormatMetres(double units) => double.IsNaN(units)
        ? "NaN"
        : (units / 4096d).ToString("F3", CultureInfo.InvariantCulture);

    /// <summary>
    /// Overload for callers that need no source label.
    /// </summary>
    private bool TryFindSupportHeight(
        Vector3d position,
        GameTask? ignoredOwner,
        bool allowDeepRecovery,
        out double surfaceHeight)
        => TryFindSupportHeight(position, ignoredOwner, allowDeepRecovery, out surfaceHeight, out _);

    internal bool TryFindSupportHeight(
        Vector3d position,
        GameTask? ignoredOwner,
        bool allowDeepRecovery,
        out double surfaceHeight,
        out string supportSource)
    {
        // Starting at negative infinity lets any terrain or object hit become the best height; if
        // nothing is found this value is returned as surfaceHeight.
        var best = double.NegativeInfinity;
        var hasSupport = false;
        var hasObject = false;
        supportSource = "none";
        var terrain = _context.Terrain;
        var terrainGround = default(TerrainGround);
        if (terrain is { IsUsable: true }
            && TerrainHeightQuery.TryGetGround(
                terrain, position.X, position.Y, position.Z, 65536d, out terrainGround))
        {
            best = terrainGround.Height;
            hasSupport = true;
            supportSource = "terrain";
        }
        if (_context.CollisionIndex is not null)
        {
            // The ray starts 1 m above the position and ends 64 m below it, so a surface slightly
            // above the origin can still be hit.
            var origin = new Vector3d(position.X, position.Y, position.Z + 4096d);
            var end = new Vector3d(position.X, position.Y, position.Z - 262144d);
            // An object wins only if it is no more than 16 m above the position and higher than
            // the terrain, e.g. a deck over ground replaces the ground height.
            if (TryCastObjectsIgnoringOwner(origin, end, ignoredOwner, out var hit)
                && hit.Position.Z <= position.Z + 65536d
                && hit.Position.Z > best)
            {
                best = hit.Position.Z;
                hasSupport = true;
                hasObject = true;
                supportSource = "object";
            }
        }
        var deepTerrain = default(TerrainGround);
        // Snapshot taken before the deep terrain loop, so a deep terrain success does not stop the
        // deep object cast below.
        var hasNearSupport = hasSupport;
        if (allowDeepRecovery && !hasSupport)
        {
            var groundTerrain = _context.Terrain;
            if (groundTerrain is { IsUsable: true })
            {
                // Probes start 2000 m above the position and step down 4 m until 4 m below it; the
                // first probe that finds ground higher than best ends the loop, so at most about
                // 500 queries run.
                for (var probeHeight = position.Z + 8192000d;
                     probeHeight >= position.Z - 16384d;
                     probeHeight -= 16384d)
                {
                    if (TerrainHeightQuery.TryGetGround(
                            groundTerrain, position.X, position.Y, probeHeight, out deepTerrain)
                        && deepTerrain.Height > best)
                    {
                        best = deepTerrain.Height;
                        hasSupport = true;
                        supportSource = "terrain-deep";
                        break;
                    }
                }
            }
        }
        // The deep object cast runs only when neither near query found support, and replaces a
        // deep terrain result only if the object is higher. As above, object hits more than 16 m
        // above the position are rejected as overhead structure.
        if (allowDeepRecovery && !hasNearSupport && _context.CollisionIndex is not null)
        {
            // Same 64 m lower end as the near cast, but the start is raised to 2000 m so support
            // far below a sunken position can still be found.
            var deepOrigin = new Vector3d(position.X, position.Y, position.Z + 8192000d);
            var deepEnd = new Vector3d(position.X, position.Y, position.Z - 262144d);
            if (TryCastObjectsIgnoringOwner(deepOrigin, deepEnd, ignoredOwner, out var deepHit)
                && deepHit.Position.Z <= position.Z + 65536d
                && deepHit.Position.Z > best)
            {
                best = deepHit.Position.Z;
                hasSupport = true;
                supportSource = "object-deep";
            }
        }

        // With no support this is negative infinity, so callers must check the return value before
        // using it.
        surfaceHeight = best;
        return hasSupport;
    }

    private bool TryCastObjectsIgnoringOwner(
        Vector3d origin,
        Vector3d end,
        GameTask? ignoredOwner,
        out WorldRayHit hit)
    {
        hit = default;
        if (_context.CollisionIndex is null)
        {
            return false;
        }

        // Static and dynamic objects are both traced, and the ignored owner is handed to the
        // request.
        var request = new WorldTraceRequest(origin, end, WorldTraceMask.StaticObjects | WorldTraceMask.DynamicObjects, ignoredOwner);
        var traceHit = default(WorldTraceHit);
        if (!_context.CollisionIndex.TryTrace(request, out traceHit))
        {
            return false;
        }
        hit = traceHit.RayHit;
        return true;
    }

    internal void RestCollisionHelisOnSupport()
    {
        // This late pass follows ordinary object movement so helicopters rest against
        // supports that are final for this frame.
        foreach (var (task, transform) in _context.TaskTransforms)
        {
            // Tasks without collision or whose type name is not exactly "Heli" (ordinal,
            // case-sensitive; a null type fails) are skipped.
            if (!transform.CollisionEnabled
                || !string.Equals(task.Type?.Name, "Heli", StringComparison.Ordinal))
            {
                continue;
            }
            RestHeliOnSupport(task, transform);
        }
    }

    private void RestHeliOnSupport(GameTask task, TaskTransformState state)
    {
        // The rest offset is measured from the origin position rather than the current one, and
        // the task itself is passed as the ignored owner.
        var authored = state.OriginPosition;
        var measured = MeasureGroundRestOffset(authored, task);
        if (state.HelicopterPhysics is { } physics)
        {
            var plausible = IsPlausibleGroundRestOffset(measured, physics);
            var classFloor = DefaultGroundRestOffset(physics);
            // A plausible measurement is raised to at least the physics floor, e.g. measured 4096
            // with floor 6144 stores 6144; NaN or an oversized reading stores the floor alone.
            state.GroundRestOffset = plausible ? Math.Max(measured, classFloor) : classFloor;
            if (!plausible)
            {
                _context.Note($"heli-rest-fallback id={task.Id} measured={measured:R} " +
                              $"offset={state.GroundRestOffset:R}");
            }
            // The mode is reported as "authored" only when the measurement was plausible and
            // already at or above the floor.
            _context.Logger.Warning(
                "Airframe",
                $"rest id={task.Id} type=Heli " +
                $"measured={FormatMetres(measured)} applied={FormatMetres(state.GroundRestOffset)} " +
                $"mode={(plausible && measured >= classFloor ? "authored" : "physics-floor")}");
        }
        else
        {
            // Without physics data the raw measurement is stored even if NaN; TryGetLandingHeight
            // then treats NaN as a zero offset.
            state.GroundRestOffset = measured;
        }
        // The landing height is computed from the origin, and only Z of the current position is
        // replaced, so X and Y stay where they are.
        if (TryGetLandingHeight(state.OriginPosition, state.GroundRestOffset, task, out var rest)
            && !double.IsNaN(rest))
        {
            state.Position = new Vector3d(state.Position.X, state.Position.Y, rest);
            _context.Note($"heli-park-rest id={task.Id} offset={state.GroundRestOffset:R}");
        }
    }

    internal void KeepHelicopterAboveGround(GameTask? ignoredOwner, TaskTransformState transform)
    {
        var position = transform.Position;
        // A missing offset is filled in once and persisted, using the physics floor or zero.
        if (double.IsNaN(transform.GroundRestOffset))
        {
            transform.GroundRestOffset = transform.HelicopterPhysics is { } physics
                ? DefaultGroundRestOffset(physics)
                : 0d;
        }
        // With no support, all contact flags are cleared so the next contact logs again.
        if (!TryGetLandingHeight(position, transform.GroundRestOffset, ignoredOwner, out var rest, out var restSource) || double.IsNaN(rest))
        {
            transform.GroundContact = false;
            transform.GroundContactLogged = false;
            transform.GroundContactEventLogged = false;
            return;
        }
        // More than 0.5 m (2048 units) above the rest plane counts as airborne and clears the
        // contact flags.
        if (position.Z > rest + 2048d)
        {
            transform.GroundContact = false;
            transform.GroundContactLogged = false;
            transform.GroundContactEventLogged = false;
            return;
        }
        // Penetration always clamps; an already grounded transform also stays clamped up to 64
        // units above rest. Example with rest 10000: Z 10040 clamps only if GroundContact was set.
        // Between 64 and 2048 units above, the method returns with the flags unchanged.
        var terrainBelow = position.Z < rest;
        var clamped = terrainBelow
                      || (transform.GroundContact && position.Z <= rest + GroundContactToleranceUnits);
        if (!clamped)
        {
            return;
        }
        // Evaluated before GroundContact is set below, so it is true only on the pass that makes
        // contact.
        var firstContact = transform.CollisionEnabled && !transform.GroundContact;
        // Velocity and speed are captured before any zeroing so the logs report the motion that
        // led into contact.
        var incomingVelocity = transform.Velocity;
        var incomingSpeed = transform.Speed;
        // The clamp applies even without collision, but contact flags and the landing latch are
        // only set for collision-enabled transforms.
        transform.Position = new Vector3d(position.X, position.Y, rest);
        if (transform.CollisionEnabled)
        {
            transform.GroundContact = true;
            if (transform.TerminalLandingOnTerrain
                && restSource.StartsWith("terrain", StringComparison.Ordinal))
            {
                // spec/world/helicopter-terminal-landing.md: freeze exactly once, on the terrain support,
                // using the rest plane this same pass just applied (no second, inconsistent rest cache).
                transform.TerminalLandingLatched = true;
                // The latch lands on the configured target if one is set, otherwise on the clamped
                // position.
                transform.TerminalLandingPosition = transform.TerminalLandingTarget ?? transform.Position;
                transform.Position = transform.TerminalLandingPosition;
                transform.Thrust = 0f;
                transform.TargetThrust = 0f;
                transform.Velocity = default;
                transform.Speed = 0f;
                transform.AngularMomentum = default;
            }
            else if (terrainBelow && transform.Velocity.Z < 0d)
            {
                // Only downward vertical velocity is cancelled while penetrating, so an upward
                // climb out of contact is kept.
                transform.Velocity = new Vector3d(transform.Velocity.X, transform.Velocity.Y, 0d);
            }
        }
        _context.Note($"ground-clamp id={ignoredOwner?.Id ?? -1} z={position.Z:R} rest={rest:R}");
        // Written once per contact; the flag is re-armed only where contact is cleared for lack of
        // support or height.
        if (firstContact && !transform.GroundContactEventLogged)
        {
            var ownerType = ignoredOwner?.Type.Name ?? "Airframe";
            var restOffset = double.IsNaN(transform.GroundRestOffset)
                ? 0d
                : transform.GroundRestOffset / 4096d;
            _context.Logger.Warning(
                "Airframe",
                $"contact id={ignoredOwner?.Id ?? -1} type={ownerType} tick={_context.SimulationTick} " +
                $"x={transform.Position.X / 4096d:F2} " +
                $"y={transform.Position.Y / 4096d:F2} " +
                $"z={transform.Position.Z / 4096d:F2} " +
                $"support={rest / 4096d - restOffset:F2} " +
                $"rest={transform.Position.Z / 4096d:F2} offset={restOffset:F2} " +
                $"incomingV=({incomingVelocity.X / 4096d:F3},{incomingVelocity.Y / 4096d:F3},{incomingVelocity.Z / 4096d:F3}) " +
                $"incomingSpeed={incomingSpeed:F3} target={transform.TargetThrust:F3} " +
                $"terminal={transform.TargetThrust <= 0f && transform.Thrust <= 0f} " +
                $"thrust={transform.Thrust:F3} target={transform.TargetThrust:F3}");
            transform.GroundContactEventLogged = true;
        }
        if (transform.TerminalLandingLatched && !transform.TerminalLandingEventLogged)
        {
            var ownerType = ignoredOwner?.Type.Name ?? "Airframe";
            _context.Logger.Warning(
                "Airframe",
                $"landing-latch id={ignoredOwner?.Id ?? -1} type={ownerType} tick={_context.SimulationTick} " +
                $"x={transform.Position.X / 4096d:F2} " +
                $"y={transform.Position.Y / 4096d:F2} " +
                $"z={transform.Position.Z / 4096d:F2} " +
                $"source={restSource} stoppedSpeed=0.000");
            _context.Note(
                $"heli-terminal-latch id={ignoredOwner?.Id ?? -1} source={restSource} " +
                $"position={transform.TerminalLandingPosition}");
            transform.TerminalLandingEventLogged = true;
        }
        // The landing line is written once while grounded with zero thrust and target thrust;
        // losing contact re-arms it.
        if (transform.GroundContact && transform.TargetThrust <= 0f && transform.Thrust <= 0f
            && !transform.GroundContactLogged)
        {
            var ownerType = ignoredOwner?.Type.Name ?? "Airframe";
            var restOffset = double.IsNaN(transform.GroundRestOffset)
                ? 0d
                : transform.GroundRestOffset / 4096d;
            _context.Logger.Warning(
                "Airframe",
                $"landing id={ignoredOwner?.Id ?? -1} type={ownerType} tick={_context.SimulationTick} " +
                $"x={transform.Position.X / 4096d:F2} " +
                $"y={transform.Position.Y / 4096d:F2} " +
                $"z={transform.Position.Z / 4096d:F2} " +
                $"support={rest / 4096d - restOffset:F2} " +
                $"rest={transform.Position.Z / 4096d:F2} offset={restOffset:F2} " +
                $"incomingV=({incomingVelocity.X / 4096d:F3},{incomingVelocity.Y / 4096d:F3},{incomingVelocity.Z / 4096d:F3}) " +
                $"incomingSpeed={incomingSpeed:F3} stoppedV=(0.000,0.000,0.000) stoppedSpeed=0.000 " +
                $"thrust={transform.Thrust:F3} target={transform.TargetThrust:F3}");
            transform.GroundContactLogged = true;
        }
        else if (!transform.GroundContact)
        {
            transform.GroundContactLogged = false;
        }
    }

    internal void LogAirframePath(
        int id,
        string type,
        GameTask? target,
        TaskTransformState transform)
    {
        // spec/observability/trace_log.md: trace diagnostics are sampled in
        // stable fixed-tick buckets. Sub-tick frames do not write duplicate
        // path rows or hit support probes.
        if (transform.PhysicsTicks > 0 && transform.PhysicsTicks % 15 != 0
            || !_context.Logger.IsEnabled(LogLevel.Trace, "Airframe.Path"))
        {
            // Returns unless PhysicsTicks is zero, negative or a multiple of 15 and the
            // Airframe.Path trace is enabled, e.g. ticks 0, 15 and 30 log while tick 7 does not.
            return;
        }

        var x = transform.Position.X / 4096d;
        var y = transform.Position.Y / 4096d;
        var z = transform.Position.Z / 4096d;
        var originX = transform.OriginPosition.X / 4096d;
        var originY = transform.OriginPosition.Y / 4096d;
        var originZ = transform.OriginPosition.Z / 4096d;
        var dHoriz = Math.Sqrt((x - originX) * (x - originX) + (y - originY) * (y - originY));
        var dVert = z - originZ;
        // Deep recovery is on, so the trace shows a support even when the vehicle has sunk well
        // below the surface.
        var hasSupport = TryFindSupportHeight(
            transform.Position,
            target,
            allowDeepRecovery: true,
            out var support,
            out var supportSource);
        var supportZ = hasSupport ? support / 4096d : double.NaN;
        var offset = double.IsNaN(transform.GroundRestOffset)
            ? double.NaN
            : transform.GroundRestOffset / 4096d;
        // Rest and its gap stay NaN when either the support or the stored offset is missing.
        var rest = hasSupport && !double.IsNaN(offset) ? supportZ + offset : double.NaN;
        var supportGap = hasSupport ? z - supportZ : double.NaN;
        var restGap = !double.IsNaN(rest) ? z - rest : double.NaN;
        var velocityX = transform.Velocity.X / 4096d;
        var velocityY = transform.Velocity.Y / 4096d;
        var velocityZ = transform.Velocity.Z / 4096d;
        _context.Logger.Trace(
            "Airframe.Path",
            $"t={_context.SimulationTick} pt={transform.PhysicsTicks} id={id} type={type} " +
            $"x={x:F2} y={y:F2} z={z:F2} dHoriz={dHoriz:F2} dVert={dVert:F2} " +
            $"vx={velocityX:F3} vy={velocityY:F3} vz={velocityZ:F3} " +
            $"thrust={transform.Thrust:F3} target={transform.TargetThrust:F3} col={transform.CollisionEnabled} " +
            $"offset={offset:F3} support={supportZ:F3} source={supportSource} rest={rest:F3} " +
            $"supportGap={supportGap:F3} restGap={restGap:F3} " +
            $"latched={transform.TerminalLandingLatched} " +
            $"ctl=({transform.Control.X:F3},{transform.Control.Y:F3},{transform.Control.Z:F3})");
    }

    private bool TryGetLandingHeight(Vector3d position, double offset, GameTask? ignoredOwner, out double rest)
        => TryGetLandingHeight(position, offset, ignoredOwner, out rest, out _);

    private bool TryGetLandingHeight(
        Vector3d position,
        double offset,
        GameTask? ignoredOwner,
        out double rest,
        out string supportSource)
    {
        // A NaN offset counts as zero, so the rest plane falls back to the bare support height.
        var normalizedOffset = double.IsNaN(offset) ? 0d : offset;
        if (!TryFindSupportHeight(
                position,
                ignoredOwner,
                allowDeepRecovery: true,
                out var surface,
                out supportSource))
        {
            // On failure, rest is set to 0 and the source is set back to "none" so callers get
            // defined outputs.
            rest = 0d;
            supportSource = "none";
            return false;
        }
        rest = surface + normalizedOffset;
        return true;
    }
}
