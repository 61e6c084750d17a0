using System.Globalization;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>
/// Measures and preserves the published rest relationship between an airframe
/// transform and its supporting terrain or science-object surface.
/// </summary>
internal sealed class CutsceneGroundSupport
{
    // The IGI rest test waits until the body is within -1.0 world unit of the
    // support height, then applies gravity only while still above that height.
    // FentaTec's processed 60 Hz loop delivers the equivalent contact window,
    // roughly the gravity change produced by one simulation tick.
    private const double GroundContactToleranceUnits = 64.0;

    private readonly CutsceneContext _context;

    public CutsceneGroundSupport(CutsceneContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Measures the distance from a declared aircraft transform to its
    /// supporting surface. The declared task transform is the exact origin of
    /// the matching 3ds Max OBB-Tree-helper, so this value after rest contact
    /// is a geometry-instance offset rather than an arbitrary visual bias.
    /// </summary>
    internal double MeasureGroundRestOffset(Vector3d authoredPosition, GameTask? ignoredOwner = null)
    {
        if (!TryFindSupportHeight(authoredPosition, ignoredOwner, allowDeepRecovery: false, out double surfaceHeight))
        {
            return double.NaN;
        }

        // Clamped at zero, so an origin below its support measures as resting on it rather than as
        // a negative offset. NaN means no support was found without deep recovery.
        return Math.Max(0.0, authoredPosition.Z - surfaceHeight);
    }

    /// <summary>
    /// Half the box height in world units (4096 per metre); a Z dimension of 1.16 gives about 2376
    /// units. A non-positive height yields 0.
    /// </summary>
    internal static double DefaultGroundRestOffset(HelicopterPhysicsDefinition physics)
    {
        // OPPO 0xa680 has the same 2.375 world-unit center height above its
        // authored rest/launch pose at scale 10 that the cave gunship mission
        // rest task places over the terrain at scale 10. Use that rule as the
        // fallback and floor for parked helicopters whose bind instance yields
        // a slightly smaller terrain offset.
        return Math.Max(0.0, physics.Dimensions.Z * 0.5f * 4096.0);
    }

    internal static bool IsPlausibleGroundRestOffset(
        double measured,
        HelicopterPhysicsDefinition physics)
    {
        // A failed measurement is never plausible, so callers fall back to the physics floor.
        if (double.IsNaN(measured))
        {
            return false;
        }

        // Generous semantic bound: rotors and mounted model children can sit
        // above the authored center, but anything beyond two complete
        // oriented-box heights is not the object's geometry instance.
        return measured <= Math.Max(
            16384.0,
            physics.Dimensions.Z * 2.0f * 4096.0);
    }

    private static string FormatMetres(double units)
    {
        // Converts world units to metres with three decimals and invariant culture, so logs parse
        // the same under any locale.
        return double.IsNaN(units)
            ? "NaN"
            : (units / 4096.0).ToString("F3", CultureInfo.InvariantCulture);
    }

    private bool TryFindSupportHeight(Vector3d position, out double surfaceHeight)
    {
        return TryFindSupportHeight(
            position,
            ignoredOwner: null,
            allowDeepRecovery: true,
            out surfaceHeight);
    }

    private bool TryFindSupportHeight(
        Vector3d position,
        GameTask? ignoredOwner,
        bool allowDeepRecovery,
        out double surfaceHeight)
    {
        return TryFindSupportHeight(
            position,
            ignoredOwner,
            allowDeepRecovery,
            out surfaceHeight,
            out _);
    }

    internal bool TryFindSupportHeight(
        Vector3d position,
        GameTask? ignoredOwner,
        bool allowDeepRecovery,
        out double surfaceHeight,
        out string supportSource)
    {
        // Starts at negative infinity so any hit wins the first comparison; if nothing is found
        // the caller gets that value with false.
        double best = double.NegativeInfinity;
        bool found = false;
        bool objectFound = false;
        supportSource = "none";

        // Both the terrain surface and the visible/collision science object
        // replace the current Z pose. A downward ray from above the aircraft
        // therefore follows the actual feature beneath an orbiting pass
        // instead of waiting for the fixed launch-height terrain search.
        TerrainData? terrain = _context.Terrain;
        // Terrain is searched from the current Z within a 65536-unit window (sixteen metres).
        if (terrain is not null
            && terrain.IsUsable
            && TerrainHeightQuery.TryGetGround(
                terrain, position.X, position.Y, position.Z, 65536.0, out TerrainGround ground))
        {
            best = ground.Height;
            found = true;
            supportSource = "terrain";
        }

        if (_context.CollisionIndex is not null)
        {
            // The ray starts one world unit above the body so a surface exactly at the body's
            // height is still hit.
            Vector3d oneWorldUnitAbove = new(
                position.X, position.Y, position.Z + 4096.0);
            Vector3d twoMetresBelow = new(
                position.X, position.Y, position.Z - 262144.0);
            if (TryCastObjectsIgnoringOwner(
                    oneWorldUnitAbove, twoMetresBelow, ignoredOwner, out WorldRayHit objectHit))
            {
                // Science-object tops within the one-metre frame tolerance are
                // usable support. Republish them; taking them permanently into
                // the half-unit state below would keep a 5.1 metre heli 0.5
                // metres above the deck and dock.
                if (objectHit.Position.Z <= position.Z + 65536.0
                    && objectHit.Position.Z > best)
                {
                    best = objectHit.Position.Z;
                    found = true;
                    objectFound = true;
                    supportSource = "object";
                }
            }
        }

        // Climb-out or manual flight can leave the body more than one frame
        // above the refreshed surface. Recover only when no support exists in
        // the normal one-frame window; a continuous-control transform lifted
        // above its floor is otherwise retained rather than rewritten.
        if (allowDeepRecovery && !found && _context.Terrain is { IsUsable: true } terrainFallback)
        {
            // Steps down in 16384-unit (four-metre) samples from 2000 metres above to four metres
            // below, taking the first ground found; 500 samples at most.
            for (double sampled = position.Z + 8192000.0;
                 sampled >= position.Z - 16384.0;
                 sampled -= 16384.0)
            {
                if (TerrainHeightQuery.TryGetGround(
                        terrainFallback, position.X, position.Y, sampled, out TerrainGround deepGround)
                    && deepGround.Height > best)
                {
                    best = deepGround.Height;
                    found = true;
                    supportSource = "terrain-deep";
                    break;
                }
            }
        }

        // Deck launches begin roughly 262144 world units above the gently
        // inclined carrier surface. The collision query can therefore miss the
        // unusually tall support even though the current take-off pose rests
        // on it. Accept that deep support only when the ordinary object window
        // found nothing, then the continuous per-frame support rule can climb away.
        if (allowDeepRecovery && !objectFound
            && _context.CollisionIndex is not null)
        {
            Vector3d high = new(position.X, position.Y, position.Z + 8192000.0);
            Vector3d twoMetresBelow = new(
                position.X, position.Y, position.Z - 262144.0);
            if (TryCastObjectsIgnoringOwner(
                    high, twoMetresBelow, ignoredOwner, out WorldRayHit objectHit)
                && objectHit.Position.Z <= position.Z + 65536.0
                && objectHit.Position.Z > best)
            {
                best = objectHit.Position.Z;
                found = true;
                // The normal support callback deliberately refuses this
                // authored carrier window after a continuous launch is in
                // progress. Keep that neighbouring take-off hull invisible to
                // the ordinary one-frame test, while still using a bounded
                // deep recovery to reacquire this aircraft's own deck.
                supportSource = "object-deep";
            }
        }

        // A return of false leaves surfaceHeight at negative infinity; callers must check the
        // result first.
        surfaceHeight = best;
        return found;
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

        // The ignored owner is passed as the trace owner so the helicopter does not hit its own
        // collision body.
        WorldTraceRequest request = new(
            origin,
            end,
            WorldTraceMask.StaticObjects | WorldTraceMask.DynamicObjects,
            IgnoredOwner: ignoredOwner);
        if (!_context.CollisionIndex.TryTrace(request, out WorldTraceHit trace))
        {
            return false;
        }

        hit = trace.RayHit;
        return true;
    }

    internal void RestCollisionHelisOnSupport()
    {
        // Only tasks whose type is named exactly "Heli" with collision enabled are rested; the
        // comparison is case-sensitive.
        foreach (var (task, state) in _context.TaskTransforms)
        {
            if (state.CollisionEnabled && string.Equals(task.Type?.Name, "Heli", StringComparison.Ordinal))
            {
                RestHeliOnSupport(task, state);
            }
        }
    }

    private void RestHeliOnSupport(GameTask task, CutsceneTransformState state)
    {
        // The measured distance is an initial/current geometry fact, not the
        // documented rest pose. The declared task entry Z is authoritative, and
        // the terrain test only fires while the rotor box overlaps the ground.
        double measured = MeasureGroundRestOffset(state.OriginPosition, task);

        // A helicopter's geometry instance must keep its bind-pose floor even
        // when its current rest task overlaps the terrain. Preserve any larger
        // declared authored clearance, but reject a measured 2.38-unit value:
        // it rests the centre point on the surface instead of letting the
        // landing skid/hull meet it. Keep the rule aircraft-specific and avoid
        // a world-global penetration clamp.
        if (state.HelicopterPhysics is HelicopterPhysicsDefinition physics)
        {
            bool usableMeasurement = IsPlausibleGroundRestOffset(
                measured, physics);
            double floor = DefaultGroundRestOffset(physics);
            // The applied offset is never below the physics floor; an implausible or NaN
            // measurement uses the floor alone.
            state.GroundRestOffset = usableMeasurement
                ? Math.Max(measured, floor)
                : floor;
            if (!usableMeasurement)
            {
                _context.Note(
                    $"heli-rest-fallback id={task.Id} measured={measured:R} " +
                    $"offset={state.GroundRestOffset:R}");
            }
            _context.Logger.Warning(
                "Airframe",
                $"rest id={task.Id} type=Heli " +
                $"measured={FormatMetres(measured)} applied={FormatMetres(state.GroundRestOffset)} " +
                $"mode={(usableMeasurement && measured >= floor ? "authored" : "physics-floor")}");
        }
        else
        {
            // Without physics data the raw measurement is kept, NaN included; TryGetLandingHeight
            // then treats NaN as zero offset.
            state.GroundRestOffset = measured;
        }

        // Only Z is rewritten; X and Y keep the current position while support is sampled at the
        // origin pose.
        if (TryGetLandingHeight(state.OriginPosition, state.GroundRestOffset, task, out double rest)
            && !double.IsNaN(rest))
        {
            state.Position = new Vector3d(state.Position.X, state.Position.Y, rest);
            _context.Note($"heli-park-rest id={task.Id} offset={state.GroundRestOffset:R}");
        }
    }

    internal void KeepHelicopterAboveGround(GameTask? ignoredOwner, CutsceneTransformState transform)
    {
        Vector3d position = transform.Position;
        // A NaN offset is replaced once so later frames and logs read a real number.
        if (double.IsNaN(transform.GroundRestOffset))
        {
            transform.GroundRestOffset = transform.HelicopterPhysics is HelicopterPhysicsDefinition physics
                ? DefaultGroundRestOffset(physics)
                : 0.0;
        }

        // When the task still owns its declared rest/start pose, support is
        // measured from the actual task origin. The old 1.0 world-unit state
        // threshold let the Heli01 park/start hulls sit until 0.5 m into their
        // launch decks; keeping a body authored above that contact point is
        // separately preserved by the bounded rule below.
        if (!TryGetLandingHeight(position, transform.GroundRestOffset, ignoredOwner, out double rest,
                out string supportSource)
            || double.IsNaN(rest))
        {
            transform.GroundContact = false;
            transform.GroundContactLogged = false;
            transform.GroundContactEventLogged = false;
            return;
        }

        // More than 2048 units (half a metre) above rest counts as airborne, and all contact flags
        // are cleared so the next touchdown logs again.
        if (position.Z > rest + 2048.0)
        {
            transform.GroundContact = false;
            transform.GroundContactLogged = false;
            transform.GroundContactEventLogged = false;
            return;
        }

        bool penetrating = position.Z < rest;
        // Once in contact, a body within 64 units above rest stays snapped, which keeps it from
        // bouncing off and on each tick.
        bool tolerated = transform.GroundContact
            && position.Z <= rest + GroundContactToleranceUnits;
        if (!penetrating && !tolerated)
        {
            return;
        }

        // Read before GroundContact is set below, so it is true only on the tick contact begins.
        bool firstStoppedContact = transform.CollisionEnabled
            && !transform.GroundContact;
        // Velocity and speed are captured before any clamp so the contact log shows the motion
        // that caused the touch.
        Vector3d incomingVelocity = transform.Velocity;
        float incomingSpeed = transform.Speed;

        transform.Position = new Vector3d(position.X, position.Y, rest);

        if (transform.CollisionEnabled)
        {
            transform.GroundContact = true;
            // Latching applies only to terrain support ("terrain" or "terrain-deep"), never to
            // object decks.
            bool enteredTerminalHover =
                transform.TerminalLandingOnTerrain
                && supportSource.StartsWith("terrain", StringComparison.Ordinal);
            if (enteredTerminalHover)
            {
                transform.TerminalLandingLatched = true;
                // The latched pose is the landing target when set, else the clamped position, and
                // overrides the Z clamp just applied.
                transform.TerminalLandingPosition =
                    transform.TerminalLandingTarget ?? transform.Position;
                transform.Position = transform.TerminalLandingPosition;
                transform.Thrust = 0f;
                transform.TargetThrust = 0f;
                transform.Velocity = default;
                transform.Speed = 0f;
                transform.AngularMomentum = default;
            }
            else if (penetrating && transform.Velocity.Z < 0.0)
            {
                // A support clamp is not permission to retain downward drift;
                // otherwise the same rest rule lets the body oscillate or creep.
                transform.Velocity = new Vector3d(transform.Velocity.X, transform.Velocity.Y, 0.0);
            }
        }

        _context.Note(
            $"ground-clamp id={ignoredOwner?.Id ?? -1} z={position.Z:R} rest={rest:R}");

        // The contact warning fires once per contact episode; GroundContactEventLogged is reset
        // only when the body leaves support.
        if (firstStoppedContact && !transform.GroundContactEventLogged)
        {
            // This is the one health authority for warning-level ground
            // contact. The physics velocity already contains this frame's
            // integration, so the log names incomingV and incomingSpeed; a
            // real zero-value stopped velocity is never assigned to that
            // incoming field.
            string owner = ignoredOwner?.Type.Name ?? "Airframe";
            double restOffset = double.IsNaN(transform.GroundRestOffset)
                ? 0.0
                : transform.GroundRestOffset / 4096.0;
            _context.Logger.Warning(
                "Airframe",
                $"contact id={ignoredOwner?.Id ?? -1} " +
                $"type={owner} " +
                $"tick={_context.SimulationTick} " +
                $"x={transform.Position.X / 4096.0:F2} " +
                $"y={transform.Position.Y / 4096.0:F2} " +
                $"z={transform.Position.Z / 4096.0:F2} " +
                $"support={rest / 4096.0 - restOffset:F2} " +
                $"rest={transform.Position.Z / 4096.0:F2} offset={restOffset:F2} " +
                $"incomingV=({incomingVelocity.X / 4096.0:F3},{incomingVelocity.Y / 4096.0:F3}," +
                $"{incomingVelocity.Z / 4096.0:F3}) " +
                $"incomingSpeed={incomingSpeed:F3} " +
                $"target={transform.TargetThrust:F3} " +
                $"terminal={transform.TargetThrust <= 0f && transform.Thrust <= 0f} " +
                $"thrust={transform.Thrust:F3} target={transform.TargetThrust:F3}");
            transform.GroundContactEventLogged = true;
        }
        if (transform.TerminalLandingLatched)
        {
            // The latch is logged once per transform; nothing shown here clears
            // TerminalLandingEventLogged.
            if (!transform.TerminalLandingEventLogged)
            {
                string owner = ignoredOwner?.Type.Name ?? "Airframe";
                _context.Logger.Warning(
                    "Airframe",
                    $"landing-latch id={ignoredOwner?.Id ?? -1} " +
                    $"type={owner} tick={_context.SimulationTick} " +
                    $"x={transform.Position.X / 4096.0:F2} " +
                    $"y={transform.Position.Y / 4096.0:F2} " +
                    $"z={transform.Position.Z / 4096.0:F2} " +
                    $"source={supportSource} stoppedSpeed=0.000");
                _context.Note(
                    $"heli-terminal-latch id={ignoredOwner?.Id ?? -1} source={supportSource} " +
                    $"position={transform.TerminalLandingPosition}");
                transform.TerminalLandingEventLogged = true;
            }
        }
        // The landing log needs contact with zero thrust and target thrust, and re-arms only when
        // contact is lost.
        if (transform.GroundContact && transform.TargetThrust <= 0f
            && transform.Thrust <= 0f
            && !transform.GroundContactLogged)
        {
            string owner = ignoredOwner?.Type.Name ?? "Airframe";
            double restOffset = double.IsNaN(transform.GroundRestOffset)
                ? 0.0
                : transform.GroundRestOffset / 4096.0;
            _context.Logger.Warning(
                "Airframe",
                $"landing id={ignoredOwner?.Id ?? -1} " +
                $"type={owner} " +
                $"tick={_context.SimulationTick} " +
                $"x={transform.Position.X / 4096.0:F2} " +
                $"y={transform.Position.Y / 4096.0:F2} " +
                $"z={transform.Position.Z / 4096.0:F2} " +
                $"support={rest / 4096.0 - restOffset:F2} " +
                $"rest={transform.Position.Z / 4096.0:F2} offset={restOffset:F2} " +
                $"incomingV=({incomingVelocity.X / 4096.0:F3},{incomingVelocity.Y / 4096.0:F3}," +
                $"{incomingVelocity.Z / 4096.0:F3}) " +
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
        GameTask target,
        CutsceneTransformState transform)
    {
        // Logs the first tick and every fifteenth after it; at 60 Hz that is four lines per
        // second, and nothing when trace level is off.
        if (transform.PhysicsTicks > 0
            && transform.PhysicsTicks % 15 != 0
            || !_context.Logger.IsEnabled(LogLevel.Trace, "Airframe.Path"))
        {
            return;
        }

        double x = transform.Position.X / 4096.0;
        double y = transform.Position.Y / 4096.0;
        double z = transform.Position.Z / 4096.0;
        double originX = transform.OriginPosition.X / 4096.0;
        double originY = transform.OriginPosition.Y / 4096.0;
        double originZ = transform.OriginPosition.Z / 4096.0;
        double horizontal = Math.Sqrt(
            ((x - originX) * (x - originX))
            + ((y - originY) * (y - originY)));
        double vertical = z - originZ;
        // Support is searched afresh here, so this log may run an extra collision trace per logged
        // tick.
        bool supportFound = TryFindSupportHeight(
            transform.Position,
            target,
            allowDeepRecovery: true,
            out double surface,
            out string supportSource);
        double support = supportFound ? surface / 4096.0 : double.NaN;
        double restOffset = double.IsNaN(transform.GroundRestOffset)
            ? double.NaN
            : transform.GroundRestOffset / 4096.0;
        double rest = supportFound && !double.IsNaN(restOffset)
            ? support + restOffset
            : double.NaN;
        double supportGap = supportFound ? z - support : double.NaN;
        double restGap = !double.IsNaN(rest) ? z - rest : double.NaN;
        double vx = transform.Velocity.X / 4096.0;
        double vy = transform.Velocity.Y / 4096.0;
        double vz = transform.Velocity.Z / 4096.0;

        _context.Logger.Trace(
            "Airframe.Path",
            $"t={_context.SimulationTick} pt={transform.PhysicsTicks} id={id} type={type} " +
            $"x={x:F2} y={y:F2} z={z:F2} dHoriz={horizontal:F2} dVert={vertical:F2} " +
            $"vx={vx:F3} vy={vy:F3} vz={vz:F3} thrust={transform.Thrust:F3} " +
            $"target={transform.TargetThrust:F3} col={transform.CollisionEnabled} " +
            $"offset={restOffset:F3} support={support:F3} source={supportSource} rest={rest:F3} " +
            $"supportGap={supportGap:F3} restGap={restGap:F3} " +
            $"latched={transform.TerminalLandingLatched} " +
            $"ctl=({transform.Control.X:F3},{transform.Control.Y:F3},{transform.Control.Z:F3})");
    }

    private bool TryGetLandingHeight(
        Vector3d position,
        double offset,
        out double rest)
    {
        return TryGetLandingHeight(position, offset, ignoredOwner: null, out rest);
    }

    private bool TryGetLandingHeight(
        Vector3d position,
        double offset,
        GameTask? ignoredOwner,
        out double rest)
    {
        return TryGetLandingHeight(position, offset, ignoredOwner, out rest, out _);
    }

    private bool TryGetLandingHeight(
        Vector3d position,
        double offset,
        GameTask? ignoredOwner,
        out double rest,
        out string supportSource)
    {
        // A NaN offset counts as zero, placing the body's centre on the surface.
        double restOffset = double.IsNaN(offset) ? 0.0 : offset;
        if (!TryFindSupportHeight(
                position, ignoredOwner, allowDeepRecovery: true, out double surfaceHeight, out supportSource))
        {
            // On failure rest is 0, not NaN, so callers must check the return value before using
            // it.
            rest = 0.0;
            supportSource = "none";
            return false;
        }

        rest = surfaceHeight + restOffset;
        return true;
    }
}
