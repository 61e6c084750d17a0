using System;
using System.Collections.Generic;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Formats.World;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Igi1.Weapons;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi1.Ai
{
    /// <summary>
    /// Owns the per-shooter gun shot tasks and moves their rounds each frame, testing rounds
    /// against soldiers' bodies and telling nearby soldiers about near misses.
    /// </summary>
    internal sealed class SoldierGunShotRounds
    {
        private readonly SoldierContext _context;

        private readonly SoldierSightQueries _sight;

        private readonly SoldierNoiseBroadcaster _noise;
        private readonly Dictionary<SoldierView, GunShotTask> _gunShots;

        /// <summary>
        /// Keeps insertion order so rounds march and tracers are listed in a stable order; a
        /// dictionary's enumeration order is not something to rely on.
        /// </summary>
        private readonly List<(SoldierView Shooter, GunShotTask Task)> _gunShotOrder;

        private IGunShotWorld? _gunShotWorld;
        private GunShotSoundWindows? _gunShotSounds;
        private Action? _afterGunShots;

        public SoldierGunShotRounds(SoldierContext context, SoldierSightQueries sight,
            SoldierNoiseBroadcaster noise)
        {
            _context = context;
            _sight = sight;
            _noise = noise;
            _gunShots = new Dictionary<SoldierView, GunShotTask>();
            _gunShotOrder = new List<(SoldierView Shooter, GunShotTask Task)>();
        }

        public IReadOnlyDictionary<SoldierView, GunShotTask> GunShots => _gunShots;

        /// <summary>
        /// Rounds only move once both a world and a sound table are set; with either missing
        /// MarchRounds does nothing.
        /// </summary>
        public bool MarchesRounds => _gunShotWorld is not null && _gunShotSounds is not null;

        public IEnumerable<GunShotTracer> GunShotTracers
        {
            get
            {
                foreach ((_, GunShotTask task) in _gunShotOrder)
                {
                    foreach (GunShotTracer tracer in task.Tracers)
                    {
                        yield return tracer;
                    }
                }
            }
        }

        /// <summary>
        /// Passing null for the world or the sounds switches marching off without dropping any
        /// task.
        /// </summary>
        public void SetGunShotWorld(IGunShotWorld? world, GunShotSoundWindows? sounds,
            Action? afterMarch)
        {
            _gunShotWorld = world;
            _gunShotSounds = sounds;
            _afterGunShots = afterMarch;
        }

        /// <summary>Clears the roster-keyed gun shot state before a roster replacement.</summary>
        public void Clear()
        {
            _gunShots.Clear();
            _gunShotOrder.Clear();
        }

        public void AddGunShotTask(SoldierView view)
        {
            // A shooter gets a task only once; a second call keeps the existing task and its
            // rounds.
            if (_gunShots.ContainsKey(view))
            {
                return;
            }

            GunShotTask task = new();
            _gunShots[view] = task;
            _gunShotOrder.Add((view, task));
        }

        public void MarchRounds()
        {
            // Without a world or sounds there is nothing to cast against, so no task ticks and the
            // after-march callback is not run.
            if (_gunShotWorld is not { } world || _gunShotSounds is not { } sounds)
            {
                return;
            }

            foreach ((SoldierView view, GunShotTask task) in _gunShotOrder)
            {
                if (task.Rounds.Count == 0)
                {
                    // No round in flight this frame: only the tracers still burning down.
                    task.AgeTracers();
                    continue;
                }

                // Every round in flight is heard as it passes, whatever the shooter later hits.
                HearRoundsPassing(task.Rounds, view);

                // Rounds are heard before Tick moves them, so hearing uses each round's position
                // and remaining step from before this frame's move.
                task.Tick(_context.TickCount, _context.AiRandom, world, sounds);
            }

            // Runs once per march, after every shooter has ticked, and only when marching was
            // possible.
            _afterGunShots?.Invoke();
        }


        /// <summary>
        /// Fills <paramref name="points"/> with each live round's closest approach to
        /// <paramref name="human"/>'s origin, only where that approach falls within the
        /// 16384-unit "too close" radius. Returns the count of points written.
        /// </summary>
        public static int RoundPointsNear(
            IReadOnlyList<GunShotRound> rounds,
            Vector3d human,
            Span<Vector3d> points)
        {
            // Stops writing once the span is full, so later rounds are ignored rather than
            // overflowing the buffer.
            int count = 0;

            foreach (GunShotRound round in rounds)
            {
                if (count >= points.Length)
                {
                    break;
                }

                Vector3f direction = round.Direction;
                double dx = (double)direction.X * round.Remaining;
                double dy = (double)direction.Y * round.Remaining;
                float dz = direction.Z * round.Remaining;

                // A round is considered only when the human lies within reach of the midpoint
                // of its remaining step, widened by the "too close" radius.
                double halfX = dx / 2d;
                // Only the Y half goes through float, so it carries float rounding that X and Z do
                // not.
                double halfY = (float)dy / 2d;
                double halfZ = dz / 2d;

                double aheadX = halfX + round.Position.X - human.X;
                double aheadY = halfY + round.Position.Y - human.Y;
                double aheadZ = halfZ + round.Position.Z - human.Z;
                // The negated comparison also skips the round when either side is NaN.
                if (!(halfX * halfX + halfY * halfY + halfZ * halfZ + 16384d * 16384d
                    > aheadX * aheadX + aheadY * aheadY + aheadZ * aheadZ))
                {
                    continue;
                }

                // Closest approach of this round to the human: the foot of the perpendicular
                // from the human onto the round's line.
                double dot = (human.Z - round.Position.Z) * dz
                    + (human.Y - round.Position.Y) * dy
                    + (human.X - round.Position.X) * dx;
                // A zero direction or zero Remaining makes dSq zero, so t is NaN or infinite; NaN
                // fails the radius test below and writes no point.
                double dSq = dz * dz + dy * dy + dx * dx;
                // t is not clamped to the step, so the foot may lie before the round or beyond its
                // remaining step, as long as the midpoint test above passed.
                double t = dot / dSq;

                Vector3d foot = new(round.Position.X + t * dx, round.Position.Y + t * dy,
                    round.Position.Z + dz * t);
                double approach = Vector3d.Distance(foot, human);
                // Example: a round passing 10000 units from the human yields a point; one passing
                // 20000 away does not.
                if (approach < 16384d)
                {
                    points[count++] = foot;
                }
            }

            return count;
        }

        /// <summary>
        /// Tests one round against the living soldiers of the other teams, skipping the shooter,
        /// each at its world position and orientation. The struck soldier is the one whose hit
        /// lies nearest along the round.
        /// </summary>
        public bool TryCastRoundAtSoldiers(
            Vector3d origin,
            Vector3d end,
            SoldierView shooter,
            int shooterTeam,
            out SoldierView? struck,
            out HumanHit hit)
        {
            struck = null;
            hit = default;

            // Eyes along the round are refreshed before the bodies are tested.
            _sight.RefreshEyesAlongRound(origin, end, shooterTeam, shooter);

            // Every soldier is tested and the nearest hit kept, so the result does not depend on
            // roster order except for exact distance ties, where the first found wins.
            foreach (SoldierModelGroup group in _context.Roster)
            {
                foreach (SoldierAgent agent in group.Agents)
                {
                    SoldierView view = agent.View;

                    if (!ReferenceEquals(view, shooter)
                        && ((HumanTask)view.Soldier).Team != shooterTeam
                        && ConditionalContainerGate.IsTaskActive(view.Soldier))
                    {
                        // A round whose segment never comes within the victim's bounding sphere
                        // cannot connect: the sphere culls before the exact mesh/box casts.
                        double bound = _sight.BoundUnitsOf(view);
                        if (!SoldierSightQueries.SegmentMeetsSphere(
                            origin, end, SoldierContext.OccupantOrigin(view), bound))
                        {
                            continue;
                        }

                        Matrix3f orientation = view.Orientation;
                        // The second column of the orientation is taken as the body's up axis for
                        // the hit test.
                        Vector3f up = new(orientation.M12, orientation.M22, orientation.M32);
                        Vector3d position = view.Position;

                        // The soldier's own body polygons are tested; bodies without loaded mesh
                        // data fall back to the pose's box proxies.
                        MefCollisionMesh? body = group.Body.CollisionMesh;
                        // This cast uses the pose ahead, while TryShootAiRound uses the current
                        // pose.
                        if (body is not null
                            ? HumanHitTest.TryCastMesh(origin, end, position, up, body,
                                view.PoseAhead(), view.RootSample.Z, out HumanHit mesh)
                            : HumanHitTest.TryCast(origin, end, position, up, view.PoseAhead(),
                                out mesh, view.RootSample.Z))
                        {
                            // The first hit always sets the result; after that only a strictly
                            // nearer hit replaces it.
                            if (struck is null || mesh.Distance < hit.Distance)
                            {
                                struck = view;
                                hit = mesh;
                            }
                        }
                    }
                }
            }

            return struck is not null;
        }

        /// <summary>
        /// Tests one AI round against the living soldiers, skipping the shooter, each at its
        /// ground-snapped position. Victims are tried nearest first, and the first whose weapon
        /// collision roll passes at <paramref name="hitProbability"/> takes the hit; a victim
        /// lying well behind the world hit is passed over.
        /// </summary>
        public bool TryShootAiRound(
            Vector3d origin,
            Vector3d end,
            float hitProbability,
            WeaponType weapon,
            SoldierView? shooter,
            WorldRayHit? worldHit,
            out HumanHit hit)
        {
            hit = default;

            // Eyes along the round are refreshed before the hit roll.
            _sight.RefreshEyesAlongRound(
                origin,
                end,
                shooter?.Soldier.Team ?? _context.PlayerTeam,
                shooter);

            // Gather every victim the round reaches, then settle the nearest hit first.
            List<(HumanHealth Vitals, SoldierView Victim, HumanHit Hit, double Distance)> candidates = new();

            foreach (SoldierModelGroup group in _context.Roster)
            {
                foreach (SoldierAgent agent in group.Agents)
                {
                    SoldierView view = agent.View;

                    // Unlike TryCastRoundAtSoldiers, team-mates of the shooter are not skipped
                    // here.
                    if (!ConditionalContainerGate.IsTaskActive(view.Soldier) || ReferenceEquals(view, shooter))
                    {
                        continue;
                    }

                    HumanHealth vitals = _context.HealthOf(view);

                    if (vitals.IsDead)
                    {
                        continue;
                    }

                    Matrix3f orientation = view.Orientation;
                    Vector3f up = new(orientation.M12, orientation.M22, orientation.M32);

                    // The ground-snapped position is used here, not the raw position.
                    double groundZ = _context.SnapToGround(view.Position.X, view.Position.Y, view.Position.Z);
                    Vector3d position = new(view.Position.X, view.Position.Y, groundZ);

                    // The body polygons when the agent's model has them, else the pose's box proxies.
                    MefCollisionMesh? body = group.Body.CollisionMesh;

                    if (body is not null
                        ? !HumanHitTest.TryCastMesh(origin, end, position, up, body, view.Pose(),
                            view.RootSample.Z, out HumanHit mesh)
                        : !HumanHitTest.TryCast(origin, end, position, up, view.Pose(), out mesh,
                            view.RootSample.Z))
                    {
                        continue;
                    }

                    // Despite its name, this holds the hit test's distance unchanged; the world
                    // hit is compared against it directly.
                    double distanceSq = mesh.Distance;

                    // A victim is dropped only when the world hit is more than 40 units in front
                    // of it; example: world at 100 and body at 130 is kept, body at 150 is
                    // dropped.
                    if (worldHit is { } world && world.Distance < distanceSq - 40d)
                    {
                        continue;
                    }

                    candidates.Add((vitals, view, mesh, distanceSq));
                }
            }

            // With no world hit, the round is reported as having travelled to its end point.
            Vector3d stop = worldHit?.Position ?? end;

            if (candidates.Count == 0)
            {
                ReportRoundPassed(origin, stop, shooter, null);
                return false;
            }

            // Nearest first, so a closer victim that passes the roll shields those behind it.
            candidates.Sort(static (a, b) => a.Distance.CompareTo(b.Distance));

            foreach ((_, SoldierView victim, HumanHit victimHit, _) in candidates)
            {
                // One roll per victim, nearest first; a failed roll lets the round carry on to the
                // next one.
                if (victim.Soldier.EvaluateWeaponCollision(
                    new WeaponCollisionQuery(shooter?.Soldier, probabilityPercent: hitProbability)))
                {
                    hit = victimHit;
                    victim.Soldier.WeaponHit(new Igi1WeaponHit(victimHit, origin, end, weapon.DamageFactor,
                        weapon.Category, shooter, aimedShot: false, tally: (ShotTally?)null).ToShared());
                    // A hit round is reported as stopping at the body, not at the world hit or the
                    // segment end.
                    ReportRoundPassed(origin, victimHit.Position, shooter, victim);
                    return true;
                }
            }

            // Every victim failed its roll, so the round is reported as a miss up to the world hit
            // or end.
            ReportRoundPassed(origin, stop, shooter, null);
            return false;
        }

        /// <summary>
        /// Hears, for every living soldier of another team, each round's closest approach when it
        /// passes within the "too close" radius, hands every such point to all living soldiers
        /// other than the shooter, and reports the near-miss noise.
        /// </summary>
        private void HearRoundsPassing(IReadOnlyList<GunShotRound> rounds, SoldierView shooter)
        {
            // The shooter's soldier must be a HumanTask and a GameTask; the casts throw otherwise.
            int shooterTeam = ((HumanTask)shooter.Soldier).Team;
            int shooterId = ((GameTask)shooter.Soldier).Id;

            // The points are gathered per listener and each is handed to every other living
            // soldier, who tests it on its own.
            Span<Vector3d> roundPoints = stackalloc Vector3d[32];

            foreach (KeyValuePair<SoldierView, Igi1HumanAi> listener in _context.Brains)
            {
                SoldierView view = listener.Key;

                // Only soldiers of other teams count as listeners, though the sound is then handed
                // to every living soldier.
                if (ReferenceEquals(view, shooter) || ((HumanTask)view.Soldier).Team == shooterTeam)
                {
                    continue;
                }

                if (!ConditionalContainerGate.IsTaskActive(view.Soldier))
                {
                    continue;
                }

                int pointCount = RoundPointsNear(rounds, SoldierContext.OccupantOrigin(view), roundPoints);

                for (int i = 0; i < pointCount; i++)
                {
                    int reactions = 0;

                    foreach (KeyValuePair<SoldierView, Igi1HumanAi> reactor in _context.Brains)
                    {
                        SoldierView reactorView = reactor.Key;

                        // The sound goes to every living soldier other than the shooter; the
                        // shooter never hears its own round.
                        if (!ReferenceEquals(reactorView, shooter)
                            && ConditionalContainerGate.IsTaskActive(reactorView.Soldier))
                        {
                            Igi1HumanAi reactorAi = reactor.Value;

                            // Reactors of the shooter's own team receive the point too, but with
                            // the enemy flag false.
                            if (reactorAi.ReceiveRoundPassing(roundPoints[i],
                                ((HumanTask)reactorView.Soldier).Team != shooterTeam,
                                shooterId, shooter.Position))
                            {
                                reactions++;
                            }
                        }
                    }

                    // One report per near point, even when nobody reacted and the count is zero.
                    _noise.ReportNoise("near-miss", reactions, 8192d);
                }
            }
        }

        /// <summary>
        /// Tells the noise broadcaster that a round has been cast from
        /// <paramref name="origin"/> to its final point <paramref name="stop"/>, when the
        /// shooter is known.
        /// </summary>
        private void ReportRoundPassed(Vector3d origin, Vector3d stop, SoldierView? shooter,
            SoldierView? struck)
        {
            // Rounds with no known shooter are not reported.
            if (shooter is not null)
            {
                _noise.NotifyRoundPassed(origin, stop, shooter, struck);
            }
        }
    }
}
