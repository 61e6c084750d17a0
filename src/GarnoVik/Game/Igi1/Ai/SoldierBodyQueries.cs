using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Formats.Animation;
using GarnoVik.Formats.World;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi1.Ai;

/// <summary>
/// The foot-anchored facing model body: the decoded skin plus the
/// lowest-vertex root bias the skeleton anchor is shifted by.
/// </summary>
public sealed class SoldierBodyModel
{
    /// <summary>Backing field of <see cref="CollisionMesh"/>.</summary>
    private MefCollisionMesh? _collisionMesh;

    /// <summary>Whether <see cref="CollisionMesh"/> was already read.</summary>
    private bool _collisionMeshRead;

    /// <summary>Initialises a new instance.</summary>
    /// <param name="model">The value for <see cref="Model"/>.</param>
    /// <param name="lowestVertexZ">The value for <see cref="LowestVertexZ"/>.</param>
    public SoldierBodyModel(MefModel model, float lowestVertexZ)
    {
        Model = model;
        LowestVertexZ = lowestVertexZ;
    }

    /// <summary>Gets the ragdoll-body mesh, decoded at most once.</summary>
    /// <remarks>
    /// Silent absence on an unusable container.
    /// </remarks>
    public MefCollisionMesh? CollisionMesh
    {
        get
        {
            if (!_collisionMeshRead)
            {
                // Set before the read is tried, so a missing model or a failed TryRead is cached
                // as null and is never retried.
                _collisionMeshRead = true;
                if (Model is not null
                    && MefCollisionMesh.TryRead(Model.Container, out MefCollisionMesh mesh))
                {
                    _collisionMesh = mesh;
                }
            }

            return _collisionMesh;
        }
    }

    /// <summary>Gets a value indicating whether the body mesh was decoded.</summary>
    public bool CollisionMeshPrepared => _collisionMeshRead;

    public MefModel Model { get; }

    public float LowestVertexZ { get; }
}

/// <summary>
/// Body, snapshot, target, camera, detection and defensive-collision
/// read models over the soldier roster — one instance per
/// <see cref="SoldierContext"/>, reading the owner's state through the
/// shared context it holds.
/// </summary>
internal sealed class SoldierBodyQueries
{
    /// <summary>Chest height above the foot used by the detection pick, in IGI units.
    /// </summary>
    public const double PickChestUnits = 3686d;

    /// <summary>Inclusion radius of every probe's sphere range filter.</summary>
    public const double PickCullRadiusUnits = 8192d;

    /// <summary>
    /// Initialises a new instance, caching the host <see cref="SoldierContext"/>.
    /// </summary>
    /// <param name="context">The host soldier context: roster/views/brains and the shared world seams.</param>
    public SoldierBodyQueries(SoldierContext context)
    {
        _context = context;
    }

    /// <summary>Gets how many of the fielded humans are dead.</summary>
    public int Killed
    {
        get
        {
            // Only humans with a health entry are counted. A soldier whose view is dead but has no
            // health entry is not included.
            int dead = 0;
            foreach (HumanHealth health in _context.Health.Values)
            {
                if (health.IsDead)
                {
                    dead++;
                }
            }

            return dead;
        }
    }
    public void Snapshot(List<SoldierSnapshot> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        // The caller's list is cleared and refilled, so it can be reused across frames. A null
        // list throws before anything is cleared.
        into.Clear();
        foreach (SoldierModelGroup forClass in _context.Roster)
        {
            foreach (SoldierAgent agent in forClass.Agents)
            {
                SoldierView soldier = agent.View;
                // A soldier counts as dead if either the view or its tracked health says so.
                // Soldiers without a health entry rely on the view flag alone.
                bool isDead = soldier.IsDead
                    || (_context.Health.TryGetValue(soldier, out HumanHealth? corpse) && corpse.IsDead);
                into.Add(new SoldierSnapshot(
                    soldier.Soldier.Name ?? string.Empty,
                    soldier.Position / 4096d,
                    isDead,
                    soldier.CurrentAnimation,
                    _context.Health.TryGetValue(soldier, out HumanHealth? life)
                        ? life.RemainingFraction
                        : -1f,
                    agent.IsCutsceneActor));
            }
        }
    }

    /// <summary>
    /// Feeds the minimap's human tick set: every fielded actor paired with
    /// its enforcer brain's heading and alive state (patrol actions,
    /// guard, aim/death). Read-only over tracked state.
    /// </summary>
    /// <returns>The mapped humans.</returns>
    public IReadOnlyList<(GameTask Task, int Team, Vector3d Position, float Facing, bool Alive)> MapHumans()
    {
        List<(GameTask, int, Vector3d, float, bool)> into = new(_context.Brains.Count);
        foreach ((SoldierView soldier, Igi1HumanAi brain) in _context.Brains)
        {
            // enforcer parity (UPDATE_WORLD_MAP @ 0xf6d10): a deactivated
            // enforcer does not tick and is hidden — alive-but-gated must not
            // reach the tuple, it would read as drawn and tick. The dead still
            // reach it: the viewport keeps a corpse showing, only its tick stops
            bool alive = ConditionalContainerGate.IsTaskActive(soldier.Soldier)
                && !soldier.IsDead
                && (!_context.Health.TryGetValue(soldier, out HumanHealth? life) || life.IsDead == false);
            into.Add((soldier.Soldier, soldier.Soldier.Team, brain.Position, brain.Facing, alive));
        }

        return into;
    }
    public IReadOnlyList<Vector3d> MapContacts()
    {
        List<Vector3d> contacts = new();
        foreach ((SoldierView soldier, Igi1HumanAi brain) in _context.Brains)
        {
            if (!ConditionalContainerGate.IsTaskActive(soldier.Soldier) || soldier.IsDead)
            {
                continue;
            }

            // A soldier without a health entry is still listed as a contact, as long as its view
            // is alive and its task is active.
            if (_context.Health.TryGetValue(soldier, out HumanHealth? life) && life is not null && life.IsDead)
            {
                continue;
            }

            contacts.Add(brain.Position);
        }

        return contacts;
    }
    public IReadOnlyList<SecurityCameraSubject> CameraSubjects()
    {
        List<SecurityCameraSubject> into = new();
        foreach ((SoldierView soldier, Igi1HumanAi brain) in _context.Brains)
        {
            if (!ConditionalContainerGate.IsTaskActive(soldier.Soldier))
            {
                continue;
            }

            // The enforcer's own brain has no ground probe: `soldier.z` is
            // the foot height and the look gaze a fixed `fGT_z_pos`/`fAT_z_pos`
            // above the foot (calc_ab_desired_rotation @ 0xeb660), so bias
            // from the foot, not a chest apex
            Vector3d foot = new(
                soldier.Position.X,
                soldier.Position.Y,
                _context.SnapToGround(soldier.Position.X, soldier.Position.Y, soldier.Position.Z));
            bool dead = soldier.IsDead
                || brain.Activity == AiSoldierActivity.Dead
                || _context.Health.TryGetValue(soldier, out HumanHealth? corpse) && corpse.IsDead;
            into.Add(new SecurityCameraSubject(
                soldier,
                new Vector3d(foot.X, foot.Y, foot.Z + Igi1HumanAi.DetectionMarkAboveFeet(false)),
                soldier.Soldier.Team == 1,
                !dead,
                soldier.Soldier));
        }

        return into;
    }
    public bool TryDetectionInfo(
        Vector3d originUnits, Vector3d direction, double reachUnits, Vector3d enemyEyeUnits, out string info)
    {
        info = string.Empty;
        double length = Math.Sqrt(
            (direction.X * direction.X) + (direction.Y * direction.Y) + (direction.Z * direction.Z));
        // A zero direction cannot be normalised, since dividing by a zero length would give NaN
        // components. It reports no pick with an empty info string.
        if (length <= 0d)
        {
            return false;
        }

        // F8 names the enforcer whose chest is under the crosshair, and its
        // formatted info traces which condition held it in or out of attack —
        // the nearer hit wins, earliest-matched at equal distance, so a
        // strict `<` to keep that order
        Vector3d direction01 = new(direction.X / length, direction.Y / length, direction.Z / length);
        Igi1HumanAi? pick = null;
        SoldierView? pickSoldier = null;
        double pickDist = double.MaxValue;
        foreach ((SoldierView careful, Igi1HumanAi caring) in _context.Brains)
        {
            if (!ConditionalContainerGate.IsTaskActive(careful.Soldier))
            {
                continue;
            }

            Vector3d chest = new(
                careful.Position.X,
                careful.Position.Y,
                _context.SnapToGround(careful.Position.X, careful.Position.Y, careful.Position.Z)
                    + PickChestUnits);
            if (!SoldierSightQueries.RaySphere(
                    originUnits, direction01, chest, PickCullRadiusUnits, reachUnits, out double t))
            {
                continue;
            }

            // A hit at the same distance as the current pick is skipped, so the earliest brain in
            // enumeration order keeps the tie.
            if (t >= pickDist)
            {
                continue;
            }

            pickDist = t;
            pick = caring;
            pickSoldier = careful;
        }

        if (pick is null)
        {
            return false;
        }

        // `get_saaw_info` (USED_IN_INFO_DEBUG) recomputes the gates against
        // the player's crosshair eye — not the ray's end, which a wound or
        // smoke reach caps short of the head and would fail the cone test
        (double dist, bool inCone, bool clearToSight, bool alerted, bool seesYou) = pick.ProbeDetection(enemyEyeUnits);
        string gateCone = inCone ? "IN" : "out";
        string gateSight = clearToSight ? "clear" : "BLOCKED";
        string gateAlert = alerted ? "yes" : "no";
        string gateSeen = seesYou ? "YES" : "no";

        SoldierAgent? pickAgent = pickSoldier is null ? null : _context.FindAgent(pickSoldier);
        string weapon = pickAgent?.WeaponType?.ScriptId ?? "NONE";
        string aim = pick.Target?.ModeOf(pick).ToString() ?? "None";
        int arbitrated = pick.Target?.Count(AiAimMode.Aiming) ?? 0;

        // `debug_detection` (F8): which soldier and its four gates, plus what
        // the brain is saying — arm and the current action's args. The
        // probed distance is in IGI units, shown in metres (units/4096)
        double patrolMetres = dist / 4096d;

        string action = pick.Arm == AiCombatArm.Patrol ? $"/{pick.PatrolAction}" : string.Empty;
        info = $"detect: dist={patrolMetres.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}m cone={gateCone} los={gateSight} alert={gateAlert} " +
            $"seen={gateSeen} {pick.Activity} task={pickSoldier?.Soldier.Name ?? "?"} ai={pick.Type}/{pick.Arm} script={(pick.HasScript ? 1 : 0)} " +
            $"phase={pick.CombatPhase}{action} aim={aim}:{arbitrated} weapon={weapon} " +
            $"ammo={pickAgent?.AmmoInClip ?? 0} trig={(pick.Combat.PullTrigger ? 1 : 0)}";
        return true;
    }

    /// <summary>
    /// Projects a rotation matrix onto the patrol facing angle:
    /// <c>atan2(-M12, M22)</c>.
    /// </summary>
    /// <param name="orientation">The skeleton basis to project.</param>
    /// <returns>The facing, in radians.</returns>
    public static float FacingOf(in Matrix3f orientation) => MathF.Atan2(-orientation.M12, orientation.M22);

    /// <summary>
    /// Samples the body's joints as if posed at an alternate yaw matrix,
    /// then restores the real orientation — the mirror leg of a viewport
    /// bounce. The pose reads position and orientation together, so the
    /// only parity-clean way to sway the feet is to let the clip produce
    /// them at the incoming yaw, sample, and put the body back untouched.
    /// </summary>
    /// <param name="soldier">The soldier whose pose is sampled.</param>
    /// <param name="orientation">The alternate presentation orientation.</param>
    /// <returns>The posed joint set, or null without enough state.</returns>
    public static BonePose? PoseAtPresentationOrientation(SoldierView soldier, in Matrix3f orientation)
    {
        Matrix3f live = soldier.Orientation;
        // When the alternate yaw already equals the live one there is nothing to restore, so the
        // pose is sampled directly with no PlaceAt round trip.
        if (live == orientation)
        {
            return soldier.Pose();
        }

        Vector3d position = soldier.Position;
        try
        {
            soldier.PlaceAt(position, orientation);
            return soldier.Pose();
        }
        finally
        {
            // Runs in the finally so the live orientation is put back even when Pose throws.
            // Position is the value captured before the swap, so the body ends where it started.
            soldier.PlaceAt(position, live);
        }
    }

    /// <summary>
    /// Publishes the living soldiers' own body spans as extra solids for
    /// the defensive collision test — the object-vs-player pass does no
    /// player tests, and a human never adds geometry.
    /// </summary>
    public void SyncCollisionBodies()
    {
        ObjectCollisionIndex? solids = _context.Solids;
        if (solids is null)
        {
            return;
        }

        // enforcer parity: only living enforcers publish collision geometry
        // (`add_objects_list_collison` is gated on the enforcers' is_alive
        // bytes) — a dead body contributes nothing. Gate-deactivated
        // enforcers stay out too (their standby positions would still block)
        int live = 0;
        foreach (SoldierView soldier in _context.Brains.Keys)
        {
            if (!soldier.IsDead && ConditionalContainerGate.IsTaskActive(soldier.Soldier))
            {
                live++;
            }
        }

        if (live == 0)
        {
            // The empty array is still published so bodies from an earlier frame are cleared once
            // every soldier is dead or gated.
            solids.SetHumanBodies(Array.Empty<HumanBody>());
            return;
        }

        // The array is sized by the first pass, so this pass must apply exactly the same
        // alive-and-active filter. A looser filter would overrun the array, and a stricter one
        // would leave trailing default bodies.
        HumanBody[] bodies = new HumanBody[live];
        int slot = 0;
        foreach (SoldierView soldier in _context.Brains.Keys)
        {
            if (soldier.IsDead || !ConditionalContainerGate.IsTaskActive(soldier.Soldier))
            {
                continue;
            }

            Vector3d position = soldier.Position;
            // The body is a vertical capsule from the foot up by this height. With the
            // 4096-units-per-metre scale used elsewhere here, 7372.8 is 1.8 m and the radius
            // 2252.8 is 0.55 m.
            const double height = 7372.8;
            bodies[slot++] = new HumanBody(
                new Vector3d(position.X, position.Y, position.Z),
                new Vector3d(position.X, position.Y, position.Z + height),
                2252.8);
        }

        solids.SetHumanBodies(bodies);
    }
    public IEnumerable<HumanOccupant> LiveOccupants()
    {
        // task-list order, like Occupants — alive or dead enforcer
        foreach (SoldierView soldier in _context.Brains.Keys)
        {
            yield return new HumanOccupant(
                soldier.Soldier.Id,
                soldier.Soldier.Team,
                SoldierContext.OccupantOrigin(soldier),
                soldier.IsDead);
        }
    }
    public IReadOnlyCollection<HumanOccupant> Occupants()
    {
        // With no brains, the shared empty array is returned instead of allocating a zero-length
        // one.
        if (_context.Brains.Count == 0)
        {
            return Array.Empty<HumanOccupant>();
        }

        HumanOccupant[] occupants = new HumanOccupant[_context.Brains.Count];
        int slot = 0;
        foreach (SoldierView soldier in _context.Brains.Keys)
        {
            occupants[slot++] = new HumanOccupant(
                soldier.Soldier.Id,
                soldier.Soldier.Team,
                SoldierContext.OccupantOrigin(soldier),
                soldier.IsDead);
        }

        return occupants;
    }
    public bool TryProximity(Vector3d center, float radiusUnits, out HumanProximityTarget target)
    {
        target = default;
        // The squared radius avoids a square root per soldier. Only soldiers inside the radius pay
        // for the Sqrt that produces the reported distance, and a distance exactly equal to the
        // radius still counts.
        double reachSquared = radiusUnits * radiusUnits;
        bool any = false;
        foreach (SoldierModelGroup forClass in _context.Roster)
        {
            foreach (SoldierAgent agent in forClass.Agents)
            {
                SoldierView soldier = agent.View;
                if (!ConditionalContainerGate.IsTaskActive(soldier.Soldier) || soldier.IsDead
                    || (_context.Health.TryGetValue(soldier, out HumanHealth? life) && life.IsDead))
                {
                    continue;
                }

                Vector3d position = soldier.Position;
                double distSquared = Vector3d.DistanceSquared(center, position);
                if (distSquared > reachSquared)
                {
                    continue;
                }

                double distance = Math.Sqrt(distSquared);
                // The first soldier in range always seeds the target. After that, only a strictly
                // nearer one replaces it, so at equal distance the earlier roster entry wins.
                if (!any || distance < target.Distance)
                {
                    target = new HumanProximityTarget(position, distance);
                    any = true;
                }
            }
        }

        return any;
    }
    public bool TryIntersect(Vector3d origin, Vector3d end, out HumanHit hit)
        => TryNearest(origin, end, out hit, out _);
    public bool TryNearest(Vector3d origin, Vector3d end, out HumanHit hit, out SoldierView? soldier)
    {
        hit = default;
        soldier = null;
        bool any = false;
        HumanHit got = default;

        foreach (SoldierModelGroup forClass in _context.Roster)
        {
            foreach (SoldierAgent agent in forClass.Agents)
            {
                SoldierView candidate = agent.View;
                if (!ConditionalContainerGate.IsTaskActive(candidate.Soldier)
                    || candidate.IsDead
                    || (_context.Health.TryGetValue(candidate, out HumanHealth? life) && life.IsDead))
                {
                    continue;
                }

                Matrix3f basis = candidate.Orientation;
                // The heading is the basis column formed by M12, M22 and M32. This is the same
                // column FacingOf projects with atan2(-M12, M22).
                Vector3f heading = new(basis.M12, basis.M22, basis.M32);
                // The ray is tested from the snapped foot height rather than the raw position Z,
                // so a hovering or sunk soldier is hit where it stands on the ground.
                double foot = _context.SnapToGround(candidate.Position.X, candidate.Position.Y, candidate.Position.Z);
                Vector3d position = new(candidate.Position.X, candidate.Position.Y, foot);

                // a model with a collision mesh is tested against that mesh
                // through its joints
                MefCollisionMesh? mesh = forClass.Body.CollisionMesh;
                // The same got buffer is reused for every candidate. It is copied into hit only
                // when it improves on the best so far, so a farther later hit never overwrites the
                // result.
                bool hitIt = mesh is not null
                    ? HumanHitTest.TryCastMesh(origin, end, position, heading, mesh, candidate.Pose(), candidate.RootSample.Z, ref got)
                    : HumanHitTest.TryCast(origin, end, position, heading, candidate.Pose(), ref got, candidate.RootSample.Z);

                if (!hitIt)
                {
                    continue;
                }

                // The same rule applies here: the nearest hit wins, and an equal distance keeps
                // the earlier candidate. The out soldier always matches the returned hit.
                if (!any || got.Distance < hit.Distance)
                {
                    hit = got;
                    soldier = candidate;
                    any = true;
                }
            }
        }

        return any;
    }

    /// <summary>The host soldier context.</summary>
    private readonly SoldierContext _context;
}
