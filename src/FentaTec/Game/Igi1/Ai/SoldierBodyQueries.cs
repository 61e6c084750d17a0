/*
 * Answers the world's questions about the soldier population, reading the shared SoldierContext.
 * The context's Roster groups agents under a shared body model, and its Brains map each
 * SoldierView to its AI. Nearly every query first drops soldiers whose task is inactive under
 * ConditionalContainerGate. Most also drop the dead, where dead means either the view's IsDead
 * flag or a Health component that reports death. Ray queries cull cheaply before testing closely:
 * a sphere around the chest for detection, and the segment's distance to the body centre for hits.
 * Heights are measured from SnapToGround. Camera marks are cached per soldier, and
 * SyncCollisionBodies replaces the Solids index's human bodies wholesale on every call.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Animation;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using Math = System.Math;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// The soldier population as its other world systems read it: the sensory queries, the collision bodies, the
/// snapshot view, the console's detection line.
/// </summary>
internal sealed class SoldierBodyQueries
{
    /// <summary>Height of the chest above the ground, where the detection ray is aimed.</summary>
    public const double PickChestUnits = 3686d;

    /// <summary>Radius of the sphere around the chest that the detection ray must pass through.</summary>
    public const double PickCullRadiusUnits = 8192d;

    /// <summary>
    /// The shared context; Roster, Brains, Solids, SnapToGround and FindAgent are all read through
    /// it.
    /// </summary>
    private readonly SoldierContext _context;
    /// <summary>
    /// One mark per soldier, keyed by reference identity so two views that compare equal still get
    /// separate marks; entries are only ever added.
    /// </summary>
    private readonly Dictionary<SoldierView, SoldierCameraMark> _cameraMarks;

    public SoldierBodyQueries(SoldierContext context)
    {
        _context = context;
        _cameraMarks = new Dictionary<SoldierView, SoldierCameraMark>(ReferenceEqualityComparer.Instance);
    }

    /// <summary>How far a body's centre may lie from a ray before the exact hit test is skipped.</summary>
    private const double BodyReach = 20480d;

    /// <summary>Game units per metre; also the lift from the feet to the centre of the body.</summary>
    private const double ReachLift = 4096d;

    /// <summary>
    /// The dead a mission counts.
    /// </summary>
    public int Killed => _context.Bodies.Count(soldier => soldier.Health is { IsDead: true });

    /// <summary>The whole soldier population — alive, dead — as the positions and animation it was written
    /// with.</summary>
    public void Snapshot(List<SoldierSnapshot> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        // Cleared first, so the caller's buffer can be reused from frame to frame.
        into.Clear();
        foreach (SoldierModelGroup group in _context.Roster)
        {
            foreach (SoldierAgent agent in group.Agents)
            {
                SoldierView soldier = agent.View;
                // Either source of death counts; a soldier with no Health component is dead only
                // through IsDead.
                bool dead = soldier.IsDead || soldier.Health is { IsDead: true };
                // Positions are divided by ReachLift, so a soldier at X = 8192 is written as 2. A
                // missing name becomes empty, and a missing Health gives -1 for the remaining
                // fraction.
                into.Add(new SoldierSnapshot(
                    soldier.Soldier.Name ?? string.Empty, soldier.Position / ReachLift, dead,
                    soldier.CurrentAnimation, soldier.Health?.RemainingFraction ?? -1f, agent.IsCutsceneActor));
            }
        }
    }

    /// <summary>
    /// The commander's map: every soldier with his team, position, facing and whether he is still standing.
    /// </summary>
    public IReadOnlyList<(GameTask Task, int Team, Vector3d Position, float Facing, bool Striking)> MapHumans()
    {
        // Sized to the brain count because every brain is listed; inactive and dead soldiers
        // appear with Striking set to false rather than being left out.
        var humans = new List<(GameTask, int, Vector3d, float, bool)>(_context.Brains.Count);
        foreach ((SoldierView v, Igi1HumanAi brain) in _context.Brains)
        {
            // Live requires all three: an active task, no IsDead flag, and no dead Health.
            bool live = ConditionalContainerGate.IsTaskActive(v.Soldier) && !v.IsDead && v.Health is not { IsDead: true };
            humans.Add((v.Soldier, v.Soldier.Team, brain.Position, brain.Facing, live));
        }
        return humans;
    }

    /// <summary>The positions of the active soldiers that are still alive.</summary>
    public IReadOnlyList<Vector3d> MapContacts()
    {
        // Uses the same three-part filter as MapHumans, but returns only the brain's position.
        var felt = new List<Vector3d>();
        foreach ((SoldierView v, Igi1HumanAi brain) in _context.Brains)
        {
            if (ConditionalContainerGate.IsTaskActive(v.Soldier) && !v.IsDead && v.Health is not { IsDead: true })
            {
                felt.Add(brain.Position);
            }
        }
        return felt;
    }

    /// <summary>
    /// Active soldiers are all listed, the dead included, with their liveness passed along; the
    /// mark object for each soldier is reused between calls.
    /// </summary>
    public IReadOnlyList<SecurityCameraSubject> CameraSubjects()
    {
        var subjects = new List<SecurityCameraSubject>();
        foreach ((SoldierView v, Igi1HumanAi brain) in _context.Brains)
        {
            // Inactive soldiers are left out of the camera roster.
            if (!ConditionalContainerGate.IsTaskActive(v.Soldier))
            {
                continue;
            }

            // A mark is created the first time a soldier reaches the camera roster and kept from
            // then on.
            if (!_cameraMarks.TryGetValue(v, out SoldierCameraMark? mark))
            {
                mark = new SoldierCameraMark(_context, v);
                _cameraMarks[v] = mark;
            }
            // Stricter than the map queries: a brain whose activity is Dead also counts as not
            // alive.
            bool alive = !v.IsDead && brain.Activity != AiSoldierActivity.Dead
                && v.Health is not { IsDead: true };
            subjects.Add(new SecurityCameraSubject(v, default, v.Soldier.Team == 1, alive,
                v.Soldier, mark));
        }
        return subjects;
    }

    /// <summary>The detection model's console line for the soldier nearest along a ray: distance, cone, line of
    /// sight, alertness and whether he sees the enemy, with his combat and weapon state.
    /// <see langword="false"/> when no active soldier lies on the ray.</summary>
    public bool TryDetectionInfo(Vector3d originUnits, Vector3d direction, double reachUnits,
        Vector3d enemyEyeUnits, out string info)
    {
        // The info string is left empty on every false return.
        info = string.Empty;
        // A zero-length direction has no ray to follow.
        double length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
        if (length <= 0)
        {
            return false;
        }

        // Normalised, so the travel that RaySphere reports is a distance in game units.
        Vector3d rayDir = new(direction.X / length, direction.Y / length, direction.Z / length);
        Igi1HumanAi? best = null;
        SoldierView? bestSoldier = null;
        // The nearest sphere crossing wins.
        double bestTravel = double.MaxValue;
        foreach ((SoldierView v, Igi1HumanAi brain) in _context.Brains)
        {
            if (!ConditionalContainerGate.IsTaskActive(v.Soldier))
            {
                continue;
            }

            // The chest is placed above the ground beneath the soldier rather than above his own
            // Z, so the test sphere sits at ground + PickChestUnits.
            double ground = _context.SnapToGround(v.Position.X, v.Position.Y, v.Position.Z);
            Vector3d chest = new(v.Position.X, v.Position.Y, ground + PickChestUnits);
            // The travel >= bestTravel check also rejects ties, so the first soldier in Brains
            // order keeps a tied distance.
            if (!SoldierSightQueries.RaySphere(originUnits, rayDir, chest,
                    PickCullRadiusUnits, reachUnits, out double travel) || travel >= bestTravel)
            {
                continue;
            }

            bestTravel = travel;
            best = brain;
            bestSoldier = v;
        }

        if (best is null)
        {
            return false;
        }

        (double distance, bool inCone, bool los, bool awareness, bool seen) =
            best.ProbeDetection(enemyEyeUnits);
        string coneText = inCone ? "IN" : "out";
        string losText = los ? "clear" : "BLOCKED";
        string awarenessText = awareness ? "yes" : "no";
        string seenText = seen ? "YES" : "no";

        // The gun state: the weapon, the trigger, and every shooter aiming at this body.
        SoldierAgent? agent = bestSoldier is null ? null : _context.FindAgent(bestSoldier);
        string taskName = bestSoldier?.Soldier.Name ?? "?";
        string weapon = agent?.WeaponType?.ScriptId ?? "NONE";
        // Shows the aim mode the target records for this brain, then how many of the target's
        // shooters are in Aiming mode.
        string aim = best.Target?.ModeOf(best).ToString() ?? "None";
        int armed = best.Target?.Count(AiAimMode.Aiming) ?? 0;
        // The patrol action is appended only while the brain's arm is Patrol.
        string phase = best.Arm == AiCombatArm.Patrol ? $"/{best.PatrolAction}" : string.Empty;
        // Converted to metres by ReachLift: 16384 units prints as 4.0.
        double m = distance / ReachLift;
        // Uses the invariant culture, so the decimal separator is always a dot whatever the
        // machine's locale.
        info = "detect: dist=" + m.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)
            + $"m cone={coneText} los={losText} alert={awarenessText} " +
            $"seen={seenText} {best.Activity} task={taskName} ai={best.Type}/{best.Arm} script={(best.HasScript ? 1 : 0)} " +
            $"phase={best.CombatPhase}{phase} aim={aim}:{armed} weapon={weapon} " +
            $"ammo={agent?.AmmoInClip ?? 0} trig={(best.Combat.PullTrigger ? 1 : 0)}";
        return true;
    }

    /// <summary>The heading an orientation turns to, taken straight from the matrix without decomposing it.</summary>
    public static float FacingOf(in Matrix3f orientation)
    {
        // An identity matrix (M12 = 0, M22 = 1) gives 0. M12 = -1 with M22 = 0 gives atan2(1, 0),
        // which is a quarter turn of pi/2.
        return MathF.Atan2(-orientation.M12, orientation.M22);
    }

    /// <summary>
    /// The soldier's pose as it would be under the given orientation, at his current position. The soldier's
    /// own orientation is restored afterwards.
    /// </summary>
    public static BonePose PoseAtPresentationOrientation(SoldierView soldier, in Matrix3f orientation)
    {
        Matrix3f current = soldier.Orientation;
        // When the orientation is unchanged the pose is read directly, which skips the two
        // re-placements below.
        if (current == orientation)
        {
            return soldier.Pose();
        }

        // The root is kept as it is, so the temporary placement changes only the orientation.
        Vector3d root = soldier.Position;
        try
        {
            soldier.PlaceAt(root, orientation);
            return soldier.Pose();
        }
        finally
        {
            // Runs even if Pose throws, so the soldier is never left at the borrowed orientation.
            soldier.PlaceAt(root, current);
        }
    }

    /// <summary>
    /// Works in two passes: the first counts, the second fills an array of exactly that size. Both
    /// passes must use the same filter, or the fill overruns the array or leaves default entries in
    /// it.
    /// </summary>
    public void SyncCollisionBodies()
    {
        // Without a collision index there is nothing to update.
        ObjectCollisionIndex? index = _context.Solids;
        if (index is null)
        {
            return;
        }

        int live = 0;
        foreach (SoldierView view in _context.Brains.Keys)
        {
            if (!view.IsDead && ConditionalContainerGate.IsTaskActive(view.Soldier))
            {
                live++;
            }
        }

        if (live == 0)
        {
            // An empty array replaces any earlier bodies, so dead or deactivated soldiers do not
            // linger in the index.
            index.SetHumanBodies(Array.Empty<HumanBody>());
            return;
        }

        HumanBody[] bodies = new HumanBody[live];
        int i = 0;
        foreach (SoldierView view in _context.Brains.Keys)
        {
            if (view.IsDead || !ConditionalContainerGate.IsTaskActive(view.Soldier))
            {
                continue;
            }

            Vector3d position = view.Position;
            // A fixed radius for every soldier, whatever his model's HumanRadius.
            double radius = 2252.8;
            // Each body runs from the soldier's position straight up by 7372.8 units.
            bodies[i++] = new HumanBody(
                new Vector3d(position.X, position.Y, position.Z), new Vector3d(position.X, position.Y, position.Z + 7372.8), radius);
        }
        index.SetHumanBodies(bodies);
    }

    public IEnumerable<HumanOccupant> LiveOccupants()
    {
        // Evaluated lazily, so it reflects Brains at enumeration time. Dead soldiers are yielded
        // too, with their dead flag set.
        foreach (SoldierView soldier in _context.Brains.Keys)
        {
            yield return new HumanOccupant(soldier.Soldier.Id, soldier.Soldier.Team,
                SoldierContext.OccupantOrigin(soldier), soldier.IsDead);
        }
    }

    /// <summary>Every soldier as an occupant, dead ones included; the occupant carries whether he is dead.</summary>
    public IReadOnlyCollection<HumanOccupant> Occupants()
    {
        if (_context.Brains.Count == 0)
        {
            // With no brains a shared empty array is returned and nothing is allocated.
            return Array.Empty<HumanOccupant>();
        }

        // Sized once from the brain count, and every entry is filled because no soldier is
        // filtered out.
        HumanOccupant[] occupants = new HumanOccupant[_context.Brains.Count];
        int index = 0;
        foreach (SoldierView soldier in _context.Brains.Keys)
        {
            occupants[index++] = new HumanOccupant(soldier.Soldier.Id, soldier.Soldier.Team,
                SoldierContext.OccupantOrigin(soldier), soldier.IsDead);
        }
        return occupants;
    }

    /// <summary>The nearest active, living soldier within the radius of a point, in one pass over the roster's
    /// agents.</summary>
    public bool TryProximity(Vector3d center, float radiusUnits, out HumanProximityTarget target)
    {
        target = default;
        // Distances are compared squared, so soldiers out of range cost no square root; a radius
        // of 10 gives a budget of 100.
        double budget = radiusUnits * radiusUnits;
        bool found = false;
        foreach (SoldierModelGroup group in _context.Roster)
        {
            foreach (SoldierAgent agent in group.Agents)
            {
                SoldierView soldier = agent.View;
                if (!ConditionalContainerGate.IsTaskActive(soldier.Soldier) || soldier.IsDead || soldier.Health is { IsDead: true })
                {
                    continue;
                }
                Vector3d to = soldier.Position;
                double dsq = Vector3d.DistanceSquared(center, to);
                if (dsq > budget)
                {
                    continue;
                }

                double d = Math.Sqrt(dsq);
                // The strict comparison keeps the first soldier found when two are at equal
                // distance.
                if (!found || d < target.Distance)
                {
                    target = new HumanProximityTarget(to, d);
                    found = true;
                }
            }
        }
        return found;
    }

    /// <summary>The places to avoid: every active soldier still in the world, with his model's radius.
    /// Appended onto the caller's buffer, so the per-walk pass allocates nothing.</summary>
    public void AddPlaces(List<HumanPlace> into)
    {
        // Appends without clearing the list, and dead soldiers are not filtered out; only inactive
        // tasks and brains that have left the world are skipped.
        foreach (SoldierModelGroup group in _context.Roster)
        {
            foreach (SoldierAgent agent in group.Agents)
            {
                SoldierView soldier = agent.View;
                // && binds tighter than ||, so a soldier with no brain entry is kept as long as
                // his task is active.
                if (!ConditionalContainerGate.IsTaskActive(soldier.Soldier)
                    || _context.Brains.TryGetValue(soldier, out Igi1HumanAi? brain) && brain.HasLeftWorld)
                {
                    continue;
                }
                // The radius comes from the group's shared body model, so every agent in one group
                // has the same radius.
                into.Add(new HumanPlace(SoldierContext.OccupantOrigin(soldier), group.Body.HumanRadius));
            }
        }
    }

    /// <summary>A ray against the living soldiers' bodies.</summary>
    public bool TryIntersect(Vector3d origin, Vector3d end, out HumanHit hit)
        => TryNearest(origin, end, out hit, out _);

    /// <summary><see cref="TryIntersect(Vector3d, Vector3d, out HumanHit)"/>, and which soldier stands behind the
    /// hit. <see langword="null"/> in the miss.</summary>
    public bool TryNearest(Vector3d origin, Vector3d end, out HumanHit hit, out SoldierView? soldier)
    {
        hit = default;
        soldier = null;
        bool found = false;

        foreach (SoldierModelGroup group in _context.Roster)
        {
            foreach (SoldierAgent agent in group.Agents)
            {
                SoldierView candidate = agent.View;
                if (!ConditionalContainerGate.IsTaskActive(candidate.Soldier) || candidate.IsDead || candidate.Health is { IsDead: true })
                {
                    continue;
                }

                // Cheap culling comes first, so only soldiers near the segment are posed and
                // tested exactly.
                if (!PassesNear(origin, end, candidate.Position))
                {
                    continue;
                }

                Matrix3f orientation = candidate.Orientation;
                // The heading is read from the same matrix column that FacingOf reads.
                Vector3f heading = new(orientation.M12, orientation.M22, orientation.M32);
                double ground = _context.SnapToGround(candidate.Position.X, candidate.Position.Y, candidate.Position.Z);
                // The hit test places the body on the ground under the soldier, not at his own Z.
                Vector3d placedPosition = new(candidate.Position.X, candidate.Position.Y, ground);

                // Reading CollisionMesh may load the mesh on first use. Without a mesh, the
                // pose-based test is used; both tests receive the root sample's Z.
                if (group.Body.CollisionMesh is { } bodyMesh
                    ? HumanHitTest.TryCastMesh(origin, end, placedPosition, heading,
                        bodyMesh, candidate.Pose(), candidate.RootSample.Z, out HumanHit candidateHit)
                    : HumanHitTest.TryCast(origin, end, placedPosition, heading,
                        candidate.Pose(), out candidateHit, candidate.RootSample.Z))
                {
                    // Across all groups, only the hit with the smallest Distance is kept.
                    if (!found || candidateHit.Distance < hit.Distance)
                    {
                        hit = candidateHit;
                        soldier = candidate;
                        found = true;
                    }
                }
            }
        }

        return found;
    }

    /// <summary>
    /// Whether the segment from <paramref name="origin"/> to <paramref name="end"/> passes within
    /// <see cref="BodyReach"/> of the centre of a body standing at <paramref name="position"/>.
    /// </summary>
    private static bool PassesNear(Vector3d origin, Vector3d end, Vector3d position)
    {
        // Measures from the closest point on the segment to the body centre, which sits ReachLift
        // above the feet. Example: origin (0,0,0), end (10000,0,0), feet at (5000,20000,-4096) put
        // the centre at (5000,20000,0). That gives t = 0.5 and a distance of 20000, which is
        // within 20480, so the result is true.
        double rx = end.X - origin.X, ry = end.Y - origin.Y;
        double rz = end.Z - origin.Z;
        double vx = position.X - origin.X, vy = position.Y - origin.Y;
        double vz = position.Z + ReachLift - origin.Z;
        double lenSq = rx * rx + ry * ry + rz * rz;
        // Clamping t to [0,1] keeps the nearest point on the segment itself. A zero-length segment
        // gives t = 0, which measures from the origin.
        double t = lenSq > 0 ? Math.Clamp((vx * rx + vy * ry + vz * rz) / lenSq, 0, 1) : 0;
        double dx = vx - rx * t, dy = vy - ry * t, dz = vz - rz * t;
        return dx * dx + dy * dy + dz * dz <= BodyReach * BodyReach;
    }

    /// <summary>Where a security camera looks for a soldier: the ground under him, raised by the detection
    /// mark's height above the feet.</summary>
    private sealed class SoldierCameraMark : ISecurityCameraMark
    {
        private readonly SoldierContext _context;
        private readonly SoldierView _view;

        public SoldierCameraMark(SoldierContext context, SoldierView view)
        {
            _context = context;
            _view = view;
        }

        /// <summary>
        /// Computed on each call from the soldier's current position, so the cached mark follows
        /// him. It always uses the standing height above the ground, whatever his actual stance.
        /// </summary>
        public Vector3d CameraMark()
        {
            Vector3d position = _view.Position;
            Vector3d point = new(position.X, position.Y, _context.SnapToGround(position.X, position.Y, position.Z));
            return new Vector3d(point.X, point.Y,
                point.Z + Igi1HumanAi.DetectionMarkAboveFeet(crouching: false));
        }
    }
}
