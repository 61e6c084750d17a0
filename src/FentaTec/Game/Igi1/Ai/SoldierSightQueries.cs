using System;
using System.Collections.Generic;
using FentaTec.Core.Collections;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Animation;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// Sight and presence queries for <see cref="SoldierContext"/>: clear-of-terrain tests,
/// ray/segment meetings, the player's detection candidate, enemy scans and detector bookings.
/// </summary>
internal sealed class SoldierSightQueries
{
    private readonly SoldierContext _context;
    private readonly Action<string, Vector3d, Func<Vector3d>?> _scriptSound;
    /// <summary>
    /// Per-soldier target records, created the first time a soldier is described.
    /// </summary>
    private readonly Dictionary<SoldierView, AiCombatTarget> _npcTargets;
    /// <summary>Reused candidate rows, player plus the other soldiers.</summary>
    private readonly List<AiDetectionCandidate> _candidates;
    private readonly Dictionary<SoldierView, AiHumanSource> _sources;
    private readonly List<AiHumanReference> _references;
    /// <summary>The brain's default eye position in the soldier's forward frame (Y up).</summary>
    public static readonly Vector3f RestEyeOffset = new(-31.9f, 33.0f, 3502.6f);
    /// <summary>Bone 22: the weapon point beside the rest offset.</summary>
    public static readonly Vector3f RestGunOffset = new(-228.9f, 872.8f, 1336.1f);
    /// <summary>The rest stance's head orientation, to four decimals.</summary>
    public static readonly Matrix3f RestEyeOrientation = new(
        0.9956f, -0.0927f, 0.0076f,
        0.0919f, 0.9926f, 0.0784f,
        -0.0148f, -0.0774f, 0.9968f);
    public const float DefaultHumanBoundMetres = 0.94f;
    public SoldierSightQueries(SoldierContext context, Action<string, Vector3d, Func<Vector3d>?> scriptSound)
    {
        _context = context;
        _scriptSound = scriptSound;
        _npcTargets = new Dictionary<SoldierView, AiCombatTarget>();
        _candidates = [];
        _sources = new Dictionary<SoldierView, AiHumanSource>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
        _references = [];
    }
    private static AiCombatTarget NewTarget(SoldierView view) => new($"Soldier{view.Soldier.Id}");
    /// <summary>How far past a met surface the next trace starts.</summary>
    private const double SightSkipEpsilonUnits = 64;
    private const int SightSkipLimit = 8;
    /// <summary>The trace used by the sight test helpers, when one has been bound.</summary>
    public WorldTraceCast? SightTraceForTesting { get; set; }
    /// <summary>
    /// Whether the line from eye to eye is clear enough to be seen: a surface met from the
    /// front thins the sight by its material's <see cref="GameMaterial.SightVisibility"/>, an
    /// entity or the last allowed surface stops it, and an owner that stands aside is passed
    /// through.
    /// </summary>
    public static bool HasLineOfSight(
        WorldRayCast cast,
        Vector3d from,
        Vector3d to)
    {
        ArgumentNullException.ThrowIfNull(cast);
        return HasLineOfSight(
            (in WorldTraceRequest request, out WorldTraceHit hit) =>
            {
                if (!cast(request.Origin, request.End, out WorldRayHit ray))
                {
                    hit = default;
                    return false;
                }
                hit = WorldTraceHit.FromRayHit(request, ray, WorldTraceHitKind.StaticObject);
                return true;
            },
            from, to, double.Epsilon);
    }
    public static bool HasLineOfSight(
        WorldTraceCast trace,
        Vector3d from,
        Vector3d to,
        double minimumVisibility,
        GameTask? ignoredOwner = null,
        Func<GameTask, bool>? standsAside = null)
    {
        ArgumentNullException.ThrowIfNull(trace);
        Vector3d delta = new(to.X - from.X, to.Y - from.Y, to.Z - from.Z);
        double length = Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y + delta.Z * delta.Z);
        Vector3d start = from;
        double along = 0, visibility = 1;
        // Each pass traces from the current start to the target; up to SightSkipLimit surfaces are
        // skipped, so there are at most SightSkipLimit + 1 traces before the last verdict.
        for (int skipped = 0; skipped <= SightSkipLimit; skipped++)
        {
            var request = new WorldTraceRequest(start, to, WorldTraceMask.World, ignoredOwner, null);
            if (!trace(request, out WorldTraceHit hit))
            {
                return Seen(visibility, minimumVisibility);
            }
            if (standsAside is null || hit.Owner is not { } owner || !standsAside(owner))
            {
                // An entity always blocks, and so does the surface met on the final allowed pass,
                // so a line crossing more than SightSkipLimit thin surfaces never counts as seen.
                double resistance = hit.Kind == WorldTraceHitKind.DynamicObject || skipped == SightSkipLimit
                    ? 0 : GameMaterial.SightVisibility(hit.Material);
                // A zero-length line with any counted hit is blocked, which also keeps the later
                // division by length from dividing by zero.
                if (resistance <= 0 || length <= 0)
                {
                    return false;
                }
                // Only a surface whose normal faces against the sight direction thins the sight; a
                // back face met when leaving a volume leaves visibility unchanged, so a thin wall
                // is counted once.
                if (hit.Normal.X * delta.X + hit.Normal.Y * delta.Y + hit.Normal.Z * delta.Z < 0)
                {
                    // Visibilities multiply: two surfaces of 0.9 each leave 0.81, which still
                    // passes a 0.79 threshold, while a third leaves 0.729 and fails it.
                    visibility *= resistance;
                }
            }
            // The hit distance is measured from the current start, so the step is compared with
            // what remains of the whole line rather than with its full length.
            double remaining = length - along;
            // The next trace starts SightSkipEpsilonUnits past the met surface so it does not meet
            // the same surface again.
            double step = hit.Distance + SightSkipEpsilonUnits;
            if (step >= remaining)
            {
                return Seen(visibility, minimumVisibility);
            }
            along += step;
            // The new start is placed on the original line by fraction rather than by stepping
            // from the hit point, so it stays on the straight line from eye to eye.
            double progress = along / length;
            start = new Vector3d(
                from.X + delta.X * progress, from.Y + delta.Y * progress, from.Z + delta.Z * progress);
        }
        // Reached only when every pass ended in a stand-aside owner, because a counted hit on the
        // last pass already returned false.
        return Seen(visibility, minimumVisibility);
    }
    private static bool Seen(double visibility, double minimumVisibility) =>
        visibility > 0 && visibility >= minimumVisibility;
    /// <summary>
    /// Whether the ray from origin along a normalised <paramref name="dir"/> meets the sphere
    /// within reach, and at what range; the far root is taken when the origin is inside.
    /// </summary>
    public static bool RaySphere(Vector3d origin, Vector3d dir, Vector3d centre, double radius, double reach, out double t)
    {
        t = 0;
        double ex = origin.X - centre.X, ey = origin.Y - centre.Y, ez = origin.Z - centre.Z;
        // With a normalised dir the quadratic's leading term is 1, so b is half the usual linear
        // term and the roots are -b ± sqrt(b² - c).
        double b = ex * dir.X + ey * dir.Y + ez * dir.Z;
        double c = ex * ex + ey * ey + ez * ez - radius * radius;
        double discriminant = b * b - c;
        if (discriminant < 0)
        {
            return false;
        }
        double root = Math.Sqrt(discriminant);
        double near = -b - root, far = -b + root;
        // If the origin is inside the sphere, near is negative and far is the exit distance; if
        // both are negative the sphere lies behind and the check below fails.
        t = near >= 0 ? near : far;
        return t >= 0 && t <= reach;
    }
    /// <summary>
    /// Whether the straight segment from <paramref name="from"/> to <paramref name="to"/> comes
    /// within a radius of the sphere's centre: a bounding-box reject, then the squared distance
    /// from the centre to the line.
    /// </summary>
    public static bool SegmentMeetsSphere(Vector3d from, Vector3d to, Vector3d centre, double radius)
    {
        double fx = from.X - centre.X, fy = from.Y - centre.Y, fz = from.Z - centre.Z;
        double tx = to.X - centre.X, ty = to.Y - centre.Y, tz = to.Z - centre.Z;
        // Cheap reject: if on any axis both endpoints lie beyond the radius on the same side, the
        // segment cannot come within the radius.
        if (Math.Min(fx, tx) > radius || Math.Min(fy, ty) > radius || Math.Min(fz, tz) > radius
            || Math.Max(fx, tx) < -radius || Math.Max(fy, ty) < -radius || Math.Max(fz, tz) < -radius)
        {
            return false;
        }
        double dx = to.X - from.X, dy = to.Y - from.Y, dz = to.Z - from.Z;
        double reach = dx * dx + dy * dy + dz * dz;
        double dot = -(fx * dx + fy * dy + fz * dz);
        // Squared distance from the centre to the infinite line through the segment; a zero-length
        // segment falls back to the squared distance to the point.
        double nearest = fx * fx + fy * fy + fz * fz - (reach > 0 ? dot * dot / reach : 0);
        // The distance is to the line, not clamped to the segment ends, so the test can pass for a
        // line whose nearest point lies past an end but still inside the box.
        return radius * radius >= nearest;
    }
    public static double BoundUnitsOf(SoldierView view)
    {
        float metres = view.DetectorMarkerScaleMetres;
        // Bounds are in world units at 4096 per metre: the default 0.94 m gives 3850.24 units.
        return (metres > 0 ? metres : DefaultHumanBoundMetres) * 4096;
    }
    public void BindViewTracking(Igi1HumanAi brain, SoldierView view)
    {
        brain.SetScriptSound((name, attached) => _scriptSound(
            name, view.Position, attached ? () => view.Position : null));
        // The rest eye orientation is composed once here and used until an agent's posed eye
        // replaces it.
        Matrix3f placedEye = brain.Orientation * RestEyeOrientation;
        SoldierAgent? ownVictim = _context.FindAgent(view);
        if (ownVictim is not null)
        {
            // Orientation and offset are cleared together, so the eye is rebuilt as a pair.
            ownVictim.EyeOrientation = null;
            ownVictim.EyeOffset = null;
            // Transposing the orientation maps the rest offset out of the forward frame, giving
            // the gun offset used before any pose rebuild.
            Vector3f gunFromRest = brain.Orientation.Transposed().Transform(RestGunOffset);
            ownVictim.GunOffset = new Vector3d(gunFromRest.X, gunFromRest.Y, gunFromRest.Z);
            ownVictim.OriginBeforeTick = SoldierContext.OccupantOrigin(view);
        }
        brain.SightCast = (from, to, target) =>
        {
            RefreshEyesAlong(from, to, view.Soldier.Id, target);
        };
        brain.ViewPositionProvider = () => SoldierContext.ViewPosition(view, brain);
        Vector3f restEye = brain.Orientation.Transposed().Transform(RestEyeOffset);
        Vector3d placedEyeOffset = new(restEye.X, restEye.Y, restEye.Z);
        brain.SetEyeTransform(
            () =>
            {
                // Poses with five or fewer bones have no eye bone, so the eye is placed a fixed
                // 7372.8 units (1.8 m) above the soldier's position.
                if (view.Pose().BoneCount <= 5)
                {
                    return new Vector3d(view.Position.X, view.Position.Y, view.Position.Z + 7372.8);
                }
                // The posed eye offset of an agent in view, else the rest offset placed above.
                SoldierAgent? agent = _context.FindAgent(view);
                if (agent is not null && agent.InView)
                {
                    RebuildEye(agent, view, brain);
                }
                // Falls back to the rest offset placed at binding when no agent exists or no posed
                // offset has been built yet.
                return SoldierContext.OccupantOrigin(view) + (agent?.EyeOffset ?? placedEyeOffset);
            },
            () =>
            {
                SoldierAgent? agent = _context.FindAgent(view);
                if (agent is null)
                {
                    return brain.ViewOrientation;
                }
                if (agent.InView)
                {
                    RebuildEye(agent, view, brain);
                }
                // Until a rebuild has set the orientation, the rest orientation from binding is
                // used.
                return agent.EyeOrientation ?? placedEye;
            });
    }
    public void RefreshEyesAlongRound(Vector3d from, Vector3d to, int shooterTeam, SoldierView? shooter)
    {
        foreach (SoldierModelGroup group in _context.Roster)
        {
            foreach (SoldierAgent member in group.Agents)
            {
                SoldierView view = member.View;
                // The shooter, the dead, the shooter's team, inactive soldiers and soldiers
                // without a brain are never refreshed.
                if (ReferenceEquals(view, shooter) || view.IsDead
                    || view.Soldier.Team == shooterTeam || !ConditionalContainerGate.IsTaskActive(view.Soldier) || !_context.Brains.TryGetValue(view, out Igi1HumanAi? brain))
                {
                    continue;
                }
                // A sphere around the soldier's origin, sized by its detector marker.
                double bound = BoundUnitsOf(view);
                if (!SegmentMeetsSphere(from, to, SoldierContext.OccupantOrigin(view), bound))
                {
                    continue;
                }
                RebuildEye(member, view, brain);
                SoldierSimulation.PaletteRebuildTraced?.Invoke(view.Soldier.Id, "round", from, to);
            }
        }
    }
    /// <summary>Refreshes the eyes of soldiers off the player's team along a player's round.</summary>
    public void RefreshEyesAlongPlayerRound(Vector3d from, Vector3d to)
    {
        RefreshEyesAlongRound(from, to, _context.PlayerTeam, null);
    }
    /// <summary>
    /// The detection candidates for this soldier: the player, then every other active soldier,
    /// each marked alive or not and on the other side or not.
    /// </summary>
    public List<AiDetectionCandidate> CandidatesFor(
        SoldierView self, Igi1HumanAi brain,
        Vector3d playerFeet, Vector3d playerMark, bool playerAlive, bool playerCrouching)
    {
        // The same list is cleared and refilled on every call, so a caller must not keep it across
        // calls or across soldiers.
        List<AiDetectionCandidate> candidates = _candidates;
        candidates.Clear();
        // The player is always the first row, with sight target -1 so it never matches a soldier's
        // id.
        candidates.Add(new AiDetectionCandidate(
            Id: -1,
            OtherSide: brain.PlayerIsEnemy,
            Alive: playerAlive,
            Mark: playerMark,
            Feet: playerFeet,
            Crouching: playerCrouching,
            Record: _context.PlayerTarget));
        foreach ((SoldierView npc, Igi1HumanAi npcBrain) in _context.Brains)
        {
            if (ReferenceEquals(npc, self) || !ConditionalContainerGate.IsTaskActive(npc.Soldier))
            {
                continue;
            }
            Vector3d feet = new(npc.Position.X, npc.Position.Y,
                _context.SnapToGround(npc.Position.X, npc.Position.Y, npc.Position.Z));
            Vector3d eye = SoldierContext.ViewPosition(npc, npcBrain);
            // The target record is created on the first sighting and then reused, so its identity
            // stays stable across calls.
            AiCombatTarget target = _npcTargets.GetOrAdd(npc, NewTarget);
            candidates.Add(new AiDetectionCandidate(
                Id: npc.Soldier.Id,
                OtherSide: npc.Soldier.Team != self.Soldier.Team,
                Alive: !npc.IsDead && npcBrain.Activity != AiSoldierActivity.Dead
                       && !_context.HealthOf(npc).IsDead,
                Mark: eye,
                Feet: feet,
                Crouching: npcBrain.Body.CrouchByte,
                Record: target,
                // The collision pillar's base: the instance row stays the aim point.
                Origin: SoldierContext.OccupantOrigin(npc)));
        }
        return candidates;
    }
    /// <summary>The same soldiers as references, described only when read.</summary>
    public List<AiHumanReference> HumansFor(
        SoldierView self, Igi1HumanAi brain,
        Vector3d playerFeet, Vector3d playerMark, bool playerAlive, bool playerCrouching)
    {
        // Like the candidate list, this list is reused and refilled, so earlier results are
        // overwritten.
        List<AiHumanReference> humans = _references;
        humans.Clear();
        humans.Add(new AiHumanReference(new AiDetectionCandidate(
            Id: -1,
            OtherSide: brain.PlayerIsEnemy,
            Alive: playerAlive,
            Mark: playerMark,
            Feet: playerFeet,
            Crouching: playerCrouching,
            Record: _context.PlayerTarget)));
        foreach ((SoldierView npc, Igi1HumanAi npcBrain) in _context.Brains)
        {
            if (ReferenceEquals(npc, self) || !ConditionalContainerGate.IsTaskActive(npc.Soldier))
            {
                continue;
            }
            // Sources are keyed by reference and kept between calls; only the brain and health are
            // updated, so the same soldier keeps the same source.
            if (!_sources.TryGetValue(npc, out AiHumanSource? source))
            {
                source = new AiHumanSource(npc, npcBrain);
                _sources[npc] = source;
            }
            else if (ReferenceEquals(source.Brain, npcBrain) is false)
            {
                source.Brain = npcBrain;
            }
            // Health is re-read on each call so that liveness checks done through the source are
            // current.
            source.Health = _context.HealthOf(npc);
            humans.Add(new AiHumanReference(
                this, source, npc.Soldier.Team != self.Soldier.Team));
        }
        return humans;
    }
    /// <summary>The source-backed record's liveness, without materialising a candidate.</summary>
    internal static bool IsAlive(AiHumanSource source) =>
        !source.View.IsDead && source.Brain.Activity != AiSoldierActivity.Dead
        && !source.Health.IsDead;
    /// <summary>
    /// Describes one source-backed soldier as an <see cref="AiDetectionCandidate"/>. The
    /// trace-from position is the collision pillar's BASE, not the instance row's aim point.
    /// </summary>
    internal AiDetectionCandidate Describe(AiHumanSource source, bool otherSide)
    {
        SoldierView view = source.View;
        Igi1HumanAi npcBrain = source.Brain;
        Vector3d feet = new(view.Position.X, view.Position.Y,
            _context.SnapToGround(view.Position.X, view.Position.Y, view.Position.Z));
        Vector3d eye = SoldierContext.ViewPosition(view, npcBrain);
        AiCombatTarget target = _npcTargets.GetOrAdd(view, NewTarget);
        return new AiDetectionCandidate(
            Id: view.Soldier.Id,
            OtherSide: otherSide,
            Alive: IsAlive(source),
            Mark: eye,
            Feet: feet,
            Crouching: npcBrain.Body.CrouchByte,
            Record: target,
            Origin: SoldierContext.OccupantOrigin(view));
    }

    /// <summary>
    /// Adds every active soldier as a detectable: its eye, its origin, its team, whether it
    /// lives, and the soldier itself as the owner a trace passes by.
    /// </summary>
    public void AddDetectables(List<AiDetectable> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        foreach ((SoldierView view, Igi1HumanAi brain) in _context.Brains)
        {
            if (!ConditionalContainerGate.IsTaskActive(view.Soldier))
            {
                continue;
            }
            into.Add(new AiDetectable(
                view,
                SoldierContext.ViewPosition(view, brain),
                SoldierContext.OccupantOrigin(view),
                view.Soldier.Team,
                Alive: !view.IsDead && brain.Activity != AiSoldierActivity.Dead
                       && !_context.HealthOf(view).IsDead,
                Task: view.Soldier));
        }
    }
    public bool ClearSightForTesting(Vector3d from, Vector3d to)
    {
        WorldTraceCast? trace = SightTraceForTesting;
        // 0.79 is the lowest product of surface visibilities still counted as seen in these test
        // helpers.
        return trace is not null && HasLineOfSight(trace, from, to, 0.79f);
    }
    public string DescribeSightForTesting(Vector3d from, Vector3d to)
    {
        WorldTraceCast? trace = SightTraceForTesting;
        if (trace is null)
        {
            return "no trace";
        }
        bool clear = HasLineOfSight(trace, from, to, 0.79f);
        // This diagnostic trace turns off portal tracing and reports only the first contact, so it
        // can differ from the skipping test above.
        var request = new WorldTraceRequest(from, to, WorldTraceMask.World, null, null)
        {
            TracePortals = false,
        };
        Vector3d aimed = to - from;
        if (!trace(request, out WorldTraceHit hit))
        {
            return $"clear={clear} no contact";
        }
        string facing = hit.Normal.X * aimed.X + hit.Normal.Y * aimed.Y + hit.Normal.Z * aimed.Z < 0 ? "front" : "BACK";
        return $"clear={clear} facing={facing} hit {hit.Kind} at {hit.Distance / 4096:0.00} m of {Vector3d.Distance(from, to) / 4096:0.00} m, fraction {hit.Fraction:0.000}, material {hit.Material} '{hit.Label}' owner {hit.Owner?.Id}, at ({hit.Position.X / 4096:0.0},{hit.Position.Y / 4096:0.0},{hit.Position.Z / 4096:0.0})";
    }
    private static void RebuildEye(SoldierAgent member, SoldierView view, Igi1HumanAi brain)
    {
        member.EyeOrientation = PosedEye(view, brain);
        // Bones 5, 22 and 16 of the unrotated pose: eye, gun and throwing points.
        BonePose candidate = view.UnrotatedPoseAhead();
        // Bone positions are global, so the transposed orientation brings them into the body frame
        // that the offsets are stored in.
        Matrix3f globalToBody = view.Orientation.Transposed();
        // Each bone is read only if the pose has it, so a shorter skeleton keeps its earlier
        // offsets for the missing points.
        if (5 < candidate.BoneCount)
        {
            Vector3f eye = globalToBody.Transform(candidate.Positions[5]);
            member.EyeOffset = new Vector3d(eye.X, eye.Y, eye.Z);
        }
        if (22 < candidate.BoneCount)
        {
            Vector3f gun = globalToBody.Transform(candidate.Positions[22]);
            member.GunOffset = new Vector3d(gun.X, gun.Y, gun.Z);
        }
        if (16 < candidate.BoneCount)
        {
            Vector3f throwing = globalToBody.Transform(candidate.Positions[16]);
            member.ThrowOffset = new Vector3d(throwing.X, throwing.Y, throwing.Z);
        }
    }
    /// <summary>The brain eye under the skeleton's head turn.</summary>
    private static Matrix3f PosedEye(SoldierView view, Igi1HumanAi brain)
    {
        BonePose pose = view.UnrotatedPoseAhead();
        if (5 >= pose.BoneCount)
        {
            return brain.ViewOrientation;
        }
        // The head bone's rotation is applied under the brain orientation, so the eye turns with
        // the skeleton's head.
        return brain.Orientation * pose.Rotations[5];
    }
    /// <summary>
    /// Brings every OTHER soldier whose bounds the sight line crosses up to date before the
    /// trace, so the trace meets its current pose; the looker and the target are skipped.
    /// </summary>
    private void RefreshEyesAlong(Vector3d from, Vector3d to, int lookerId, int targetId)
    {
        foreach (SoldierModelGroup group in _context.Roster)
        {
            foreach (SoldierAgent member in group.Agents)
            {
                SoldierView view = member.View;
                // The looker and target are skipped because the trace passes them by; every other
                // soldier the line crosses is rebuilt so the trace meets its current pose.
                if (view.Soldier.Id == lookerId || view.Soldier.Id == targetId || view.IsDead
                    || !ConditionalContainerGate.IsTaskActive(view.Soldier) || !_context.Brains.TryGetValue(view, out Igi1HumanAi? brain))
                {
                    continue;
                }
                double bound = BoundUnitsOf(view);
                if (!SegmentMeetsSphere(from, to, SoldierContext.OccupantOrigin(view), bound))
                {
                    continue;
                }
                RebuildEye(member, view, brain);
                SoldierSimulation.PaletteRebuildTraced?.Invoke(view.Soldier.Id, "ray", from, to);
            }
        }
    }
}
