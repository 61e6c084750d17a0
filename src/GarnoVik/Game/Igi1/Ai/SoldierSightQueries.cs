using System;
using System.Collections.Generic;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Formats.Animation;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi1.Ai;

internal sealed class SoldierSightQueries
{
    /// <summary>The bound radius, in metres, used for a soldier that has no
    /// positive detector marker scale of its own.</summary>
    public const float DefaultHumanBoundMetres = 0.94f;

    /// <summary>How far a sight ray steps past a see-through hit before it is
    /// cast again, and how many recasts one query may make.</summary>
    private const double SightSkipEpsilonUnits = 64.0;
    private const int SightSkipLimit = 8;

    /// <summary>The eye's rest offset from the body, in world units.</summary>
    public static readonly Vector3f RestEyeOffset = new(-31.9f, 33f, 3502.6f);

    /// <summary>The gun's rest offset from the owning body, in world units.</summary>
    public static readonly Vector3f RestGunOffset = new(-228.9f, 872.8f, 1336.1f);

    /// <summary>The eye's rest orientation relative to the body.</summary>
    public static readonly Matrix3f RestEyeOrientation = new(
        0.9956f, -0.0927f, 0.0076f,
        0.0919f, 0.9926f, 0.0784f,
        -0.0148f, -0.0774f, 0.9968f);

    private readonly SoldierContext _context;
    private readonly Action<string, Vector3d, Func<Vector3d>?> _scriptSound;
    private readonly Dictionary<SoldierView, AiCombatTarget> _npcTargets = new();

    public SoldierSightQueries(SoldierContext context, Action<string, Vector3d, Func<Vector3d>?> scriptSound)
    {
        _context = context;
        _scriptSound = scriptSound;
    }

    /// <summary>Tests only: the trace the sight probes below run against.</summary>
    public WorldTraceCast? SightTraceForTesting { get; set; }

    /// <summary>Line of sight against a plain ray cast: every hit it reports is
    /// treated as level geometry, and the whole line must be clear.</summary>
    public static bool HasLineOfSight(WorldRayCast cast, Vector3d from, Vector3d to)
    {
        ArgumentNullException.ThrowIfNull(cast);
        return HasLineOfSight(
            (in WorldTraceRequest request, out WorldTraceHit hit) =>
            {
                // Every ray hit is reported as level geometry, and the tolerance is 1.0, so any
                // hit at all blocks this form of the query.
                var hitFound = cast(request.Origin, request.End, out var rayHit);
                hit = hitFound
                    ? WorldTraceHit.FromRayHit(
                        in request,
                        rayHit,
                        WorldTraceHitKind.Level)
                    : default;
                return hitFound;
            },
            from,
            to,
            1.0);
    }

    /// <summary>Does the segment between the two points stay clear? Hits on
    /// see-through materials, and on owners that stand aside, are stepped past
    /// and recast up to the skip limit. Level geometry blocks the line; any other
    /// hit blocks it only when it lies short of <paramref name="objectTolerance"/>
    /// of the line's length.</summary>
    public static bool HasLineOfSight(
        WorldTraceCast trace,
        Vector3d from,
        Vector3d to,
        double objectTolerance,
        GameTask? ignoredOwner = null,
        Func<GameTask, bool>? standsAside = null)
    {
        ArgumentNullException.ThrowIfNull(trace);

        var direction = new Vector3d(to.X - from.X, to.Y - from.Y, to.Z - from.Z);
        var chord = Math.Sqrt((direction.X * direction.X) + (direction.Y * direction.Y) + (direction.Z * direction.Z));
        var origin = from;
        var travelled = 0.0;

        // Up to SightSkipLimit + 1 casts are made. On the last pass a see-through hit is no longer
        // stepped past and is judged like any other hit, so a line through more than eight
        // see-through surfaces can end up blocked.
        for (var pass = 0; pass <= SightSkipLimit; pass++)
        {
            WorldTraceHit hit;
            if (!trace(
                    new WorldTraceRequest(
                        origin,
                        to,
                        WorldTraceMasks.SensorRay,
                        ignoredOwner),
                    out hit))
            {
                return true;
            }

            var isTransparent = GameMaterial.IsSightTransparent(hit.Material)
                || (standsAside is not null && hit.Owner is { } owner && standsAside(owner));
            if (isTransparent && pass != SightSkipLimit)
            {
                // The skip is measured along the whole segment from the first origin. For example,
                // with a chord of 10000 and a first hit at 3000, travelled becomes 3064, and the
                // next cast starts 30.64% of the way along.
                var remaining = chord - travelled;
                var skip = hit.Distance + SightSkipEpsilonUnits;
                // When the step would reach or pass the far end, nothing remains to test and the
                // line counts as clear. This also covers a zero-length chord, so the division
                // below never runs with a chord of zero.
                if (skip >= remaining)
                {
                    return true;
                }

                travelled += skip;
                var fraction = travelled / chord;
                origin = new Vector3d(
                    from.X + (direction.X * fraction),
                    from.Y + (direction.Y * fraction),
                    from.Z + (direction.Z * fraction));
                continue;
            }

            // Terrain and level hits always block. An object hit blocks only when it lies short of
            // the tolerance fraction of the line. With a tolerance of 0.79, a soldier hit at 85%
            // of the way still counts as clear, but one hit at 50% blocks.
            return hit.Kind is not (WorldTraceHitKind.Terrain or WorldTraceHitKind.Level)
                && chord > 0.0
                && (travelled + hit.Distance) / chord >= objectTolerance;
        }

        return true;
    }

    /// <summary>A ray-sphere test answered only inside the caller's reach: the
    /// event time is the nearer root when it is non-negative, else the farther
    /// one.</summary>
    public static bool RaySphere(
        Vector3d origin,
        Vector3d dir,
        Vector3d centre,
        double radius,
        double reach,
        out double t)
    {
        t = 0.0;
        var lx = origin.X - centre.X;
        var ly = origin.Y - centre.Y;
        var lz = origin.Z - centre.Z;
        // dir is taken as unit length. With a longer vector, the times and the reach test are
        // scaled by its length.
        var half = (lx * dir.X) + (ly * dir.Y) + (lz * dir.Z);
        var depth = (lx * lx) + (ly * ly) + (lz * lz) - (radius * radius);
        var discriminant = (half * half) - depth;
        if (discriminant < 0.0)
        {
            return false;
        }

        var root = Math.Sqrt(discriminant);
        var near = -half - root;
        var far = -half + root;
        // When the origin is inside the sphere, the near root is negative, so the exit point is
        // reported instead.
        t = near >= 0.0 ? near : far;
        return t >= 0.0 && t <= reach;
    }

    /// <summary>Does the segment come within the radius of the centre? The
    /// closest point's squared distance is tested against the squared radius.</summary>
    public static bool SegmentMeetsSphere(Vector3d from, Vector3d to, Vector3d centre, double radius)
    {
        var ax = from.X - centre.X;
        var ay = from.Y - centre.Y;
        var az = from.Z - centre.Z;
        var bx = to.X - centre.X;
        var by = to.Y - centre.Y;
        var bz = to.Z - centre.Z;
        // Bounding box rejection before the distance test.
        if (Math.Min(ax, bx) > radius || Math.Min(ay, by) > radius || Math.Min(az, bz) > radius
            || Math.Max(ax, bx) < -radius || Math.Max(ay, by) < -radius || Math.Max(az, bz) < -radius)
        {
            return false;
        }

        var dx = bx - ax;
        var dy = by - ay;
        var dz = bz - az;
        var lengthSquared = (dx * dx) + (dy * dy) + (dz * dz);
        // along is the projection of the centre onto the segment direction, and it is not clamped
        // to the segment. The distance is therefore to the infinite line, and only the box test
        // above limits it to the segment's ends.
        var along = -(ax * dx) + (-ay * dy) + (-az * dz);
        // For a zero-length segment, the result falls back to the squared distance from the centre
        // to the single point.
        var distanceSquared = (ax * ax) + (ay * ay) + (az * az) - (lengthSquared > 0 ? along * along / lengthSquared : 0.0);
        return radius * radius >= distanceSquared;
    }

    /// <summary>The soldier's bound radius in world units: its detector marker
    /// scale when that is positive, else the default.</summary>
    public double BoundUnitsOf(SoldierView view)
    {
        // For example, the default of 0.94 m times 4096 gives about 3850 world units.
        return (_context.DetectorMarkerScaleMetres.TryGetValue(view, out var scale) && scale > 0f
            ? scale
            : DefaultHumanBoundMetres) * 4096.0;
    }

    /// <summary>Wires the brain's script sounds, sight casts, view position and
    /// eye transform to the given view.</summary>
    public void BindViewTracking(Igi1HumanAi brain, SoldierView view)
    {
        brain.SetScriptSound(
            (name, attached) => _scriptSound(name, view.Position, attached ? () => view.Position : null));
        // This is worked out once when the view is bound, and it is used only when the member
        // carries no posed eye orientation.
        var placedEye = brain.Orientation * RestEyeOrientation;

        // A new view supersedes any eye transform the last one left on the member.
        if (_context.FindAgent(view) is { } agent)
        {
            agent.EyeOrientation = null;
            agent.EyeOffset = null;
            // The rest offsets are turned into the body's local frame with the transposed
            // orientation, which acts as the inverse for a rotation.
            var gunOffset = brain.Orientation.Transposed().Transform(RestGunOffset);
            agent.GunOffset = new Vector3d(gunOffset.X, gunOffset.Y, gunOffset.Z);
            agent.OriginBeforeTick = SoldierContext.OccupantOrigin(view);
        }

        brain.SightCast = (from, to, target) => RefreshEyesAlong(from, to, view.Soldier.Id, target);
        brain.ViewPositionProvider = () => SoldierContext.ViewPosition(view, brain);
        var offset = brain.Orientation.Transposed().Transform(RestEyeOffset);
        var placedEyeOffset = new Vector3d(offset.X, offset.Y, offset.Z);
        brain.SetEyeTransform(
            () =>
            {
                var pose = view.Pose();
                // A pose of five or fewer bones has no eye bone at index 5, so the eye is put 1.8
                // m above the position instead.
                if (pose.BoneCount <= 5)
                {
                    return new Vector3d(view.Position.X, view.Position.Y, view.Position.Z + (1.8 * 4096.0));
                }

                var member = _context.FindAgent(view);
                // The eye is rebuilt from the live pose only while the member is in view.
                // Otherwise the last offset it stored is reused.
                if (member is { InView: true })
                {
                    RebuildEye(member, view, brain);
                }

                // A member that has never been rebuilt has no offset, and so it falls back to the
                // rest offset placed when the view was bound.
                return SoldierContext.OccupantOrigin(view) + (member?.EyeOffset ?? placedEyeOffset);
            },
            () =>
            {
                var agent = _context.FindAgent(view);
                if (agent is null)
                {
                    // With no agent there is no stored orientation to use, so the brain's view
                    // orientation is returned instead.
                    return brain.ViewOrientation;
                }

                if (agent.InView)
                {
                    RebuildEye(agent, view, brain);
                }

                return agent.EyeOrientation ?? placedEye;
            });
    }

    /// <summary>Tests only: is the line clear under the installed sight trace?</summary>
    public bool ClearSightForTesting(Vector3d from, Vector3d to)
    {
        return SightTraceForTesting is { } trace
            && HasLineOfSight(
                trace,
                from,
                to,
                0.79f);
    }

    /// <summary>Tests only: the sight answer together with the first hit the
    /// installed trace reports on the line.</summary>
    public string DescribeSightForTesting(Vector3d from, Vector3d to)
    {
        if (SightTraceForTesting is not { } trace)
        {
            return "no trace";
        }

        var clear = HasLineOfSight(
            trace,
            from,
            to,
            0.79f);
        // Portals are left out of this one cast, so the hit it reports can differ from the ones
        // the answer above was worked out from.
        var request = new WorldTraceRequest(
            from,
            to,
            WorldTraceMasks.SensorRay)
        {
            TracePortals = false
        };
        var direction = to - from;
        if (!trace(request, out var hit))
        {
            return $"clear={clear} no contact";
        }
        // A negative dot product means the ray struck the front face of the surface.
        var dot = (hit.Normal.X * direction.X) + (hit.Normal.Y * direction.Y) + (hit.Normal.Z * direction.Z);
        return $"clear={clear} facing={(dot < 0 ? "front" : "BACK")} hit {hit.Kind} at {hit.Distance / 4096:0.00} m of {Vector3d.Distance(from, to) / 4096:0.00} m, fraction {hit.Fraction:0.000}, material {hit.Material} '{hit.Label}' owner {hit.Owner?.Id}, at ({hit.Position.X / 4096:0.0},{hit.Position.Y / 4096:0.0},{hit.Position.Z / 4096:0.0})";
    }

    /// <summary>The detection candidates for one soldier: the player first, then
    /// every other active soldier that has a brain.</summary>
    public List<AiDetectionCandidate> CandidatesFor(
        SoldierView self,
        Igi1HumanAi brain,
        Vector3d playerFeet,
        Vector3d playerMark,
        bool playerAlive,
        bool playerCrouching)
    {
        // The player is always first and uses the id -1, which soldier ids are taken not to share.
        List<AiDetectionCandidate> candidates =
        [
            new(
                -1,
                brain.PlayerIsEnemy,
                playerAlive,
                playerMark,
                playerFeet,
                playerCrouching,
                _context.PlayerTarget)
        ];
        foreach (var (member, pal) in _context.Brains)
        {
            if (ReferenceEquals(member, self) || !ConditionalContainerGate.IsTaskActive(member.Soldier))
            {
                continue;
            }

            var feet = new Vector3d(
                member.Position.X,
                member.Position.Y,
                _context.SnapToGround(member.Position.X, member.Position.Y, member.Position.Z));
            var viewPoint = SoldierContext.ViewPosition(member, pal);
            // One target is kept for each soldier across calls, so every query for the same
            // soldier gets the same instance.
            var target = _npcTargets.GetValueOrDefault(member)
                ?? (_npcTargets[member] = new AiCombatTarget($"Soldier{member.Soldier.Id}"));
            candidates.Add(new AiDetectionCandidate(
                member.Soldier.Id,
                member.Soldier.Team != self.Soldier.Team,
                !member.IsDead
                    && pal.Activity != AiSoldierActivity.Dead
                    && !_context.HealthOf(member).IsDead,
                viewPoint,
                feet,
                pal.Body.CrouchByte,
                target,
                SoldierContext.OccupantOrigin(member)));
        }

        return candidates;
    }

    private static void RebuildEye(SoldierAgent member, SoldierView view, Igi1HumanAi brain)
    {
        // The orientation is set even when the pose is too short for the bone offsets below. In
        // that case it falls back to the brain's view orientation.
        member.EyeOrientation = PosedEye(view, brain);
        var pose = view.UnrotatedPoseAhead();
        var inverse = view.Orientation.Transposed();
        // Bones 5, 22 and 16 give the eye, gun and throw positions. Each one is read only when the
        // pose has that many bones, so an offset from a short pose keeps its earlier value.
        if (5 < pose.BoneCount)
        {
            // Bone positions are turned into the view's local frame so that they can be added to
            // the occupant origin later.
            var localEye = inverse.Transform(pose.Positions[5]);
            member.EyeOffset = new Vector3d(localEye.X, localEye.Y, localEye.Z);
        }
        if (22 < pose.BoneCount)
        {
            var localGun = inverse.Transform(pose.Positions[22]);
            member.GunOffset = new Vector3d(localGun.X, localGun.Y, localGun.Z);
        }

        if (16 < pose.BoneCount)
        {
            var localThrow = inverse.Transform(pose.Positions[16]);
            member.ThrowOffset = new Vector3d(localThrow.X, localThrow.Y, localThrow.Z);
        }
    }

    private static Matrix3f PosedEye(SoldierView view, Igi1HumanAi brain)
    {
        var pose = view.UnrotatedPoseAhead();
        return pose.BoneCount > 5
            ? brain.Orientation * pose.Rotations[5]
            : brain.ViewOrientation;
    }

    /// <summary>Rebuilds the eye of every living, active soldier whose bound the
    /// segment meets, other than the looker and the target.</summary>
    private void RefreshEyesAlong(Vector3d from, Vector3d to, int lookerId, int targetId)
    {
        foreach (var group in _context.Roster)
        {
            foreach (var occupant in group.Agents)
            {
                var other = occupant.View;
                // The looker and the target are left out, so a sight line never refreshes the two
                // soldiers it runs between.
                if (other.Soldier.Id == lookerId
                    || other.Soldier.Id == targetId
                    || other.IsDead
                    || !ConditionalContainerGate.IsTaskActive(other.Soldier)
                    || !_context.Brains.TryGetValue(other, out var brain))
                {
                    continue;
                }

                var radius =
                    BoundUnitsOf(other);
                if (!SegmentMeetsSphere(
                        from,
                        to,
                        SoldierContext.OccupantOrigin(other),
                        radius))
                {
                    continue;
                }

                RebuildEye(occupant, other, brain);
                SoldierSimulation.PaletteRebuildTraced?.Invoke(
                    other.Soldier.Id,
                    "ray",
                    from,
                    to);
            }
        }
    }

    /// <summary>Rebuilds the eye of every living, active soldier outside the
    /// shooter's team whose bound the round's segment meets, the shooter
    /// excepted.</summary>
    public void RefreshEyesAlongRound(Vector3d from, Vector3d to, int shooterTeam, SoldierView? shooter)
    {
        foreach (var group in _context.Roster)
        {
            foreach (var occupant in group.Agents)
            {
                var other = occupant.View;
                if (ReferenceEquals(other, shooter)
                    || other.IsDead
                    || other.Soldier.Team == shooterTeam
                    || !ConditionalContainerGate.IsTaskActive(other.Soldier)
                    || !_context.Brains.TryGetValue(other, out var brain))
                {
                    continue;
                }

                var radius =
                    BoundUnitsOf(other);
                if (!SegmentMeetsSphere(
                        from,
                        to,
                        SoldierContext.OccupantOrigin(other),
                        radius))
                {
                    continue;
                }

                RebuildEye(occupant, other, brain);
                SoldierSimulation.PaletteRebuildTraced?.Invoke(
                    other.Soldier.Id,
                    "round",
                    from,
                    to);
            }
        }
    }

    public void RefreshEyesAlongPlayerRound(Vector3d from, Vector3d to)
    {
        // A null shooter leaves out no view by reference, so only the team check keeps the
        // player's own side out.
        RefreshEyesAlongRound(from, to, _context.PlayerTeam, null);
    }
}
