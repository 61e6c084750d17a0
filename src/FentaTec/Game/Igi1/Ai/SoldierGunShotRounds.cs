using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.Weapons;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// The gun-shot rounds of the AI soldiers, one round task per firer: the rounds march in level order, the soldiers
/// they pass hear them, and an AI shot is resolved against the soldiers it crosses.</summary>
internal sealed class SoldierGunShotRounds
{
    private readonly SoldierContext _context;
    private readonly SoldierSightQueries _sight;
    private readonly SoldierNoiseBroadcaster _noise;

    // The round task each firer holds, the firers in the order their rounds were last made, and the task each
    // anchored round marches under.
    private readonly Dictionary<SoldierView, GunShotTask> _gunShots = new();
    private readonly List<(SoldierView Soldier, GunShotTask Task)> _gunShotOrder = new();
    private readonly Dictionary<GunShotTask, GameTask> _anchors = new(ReferenceEqualityComparer.Instance);
    // The anchored rounds bucketed under their anchor, sorted by their position under it; rebuilt when stale.
    private readonly Dictionary<GameTask, List<(int Order, SoldierView Soldier, GunShotTask Task)>> _anchored = new(ReferenceEqualityComparer.Instance);
    private bool _anchoredStale = true;
    // The pickup-transfer count each unanchored round was made at. Keyed by the task reference so a pool reuse
    // reads a fresh count.
    private readonly Dictionary<GunShotTask, long> _madeBefore = new(ReferenceEqualityComparer.Instance);

    // The tracer reports filed for the next march, capped at MaxFiledTracers.
    private readonly List<GunShotTracer> _filed = new();
    private const int MaxFiledTracers = 64;

    // The world and sound hooks the rounds need to march, and the flush run after each march.
    private IGunShotWorld? _gunShotWorld;
    private GunShotSoundWindows? _gunShotSounds;
    private Action? _afterGunShots;

    public SoldierGunShotRounds(SoldierContext context, SoldierSightQueries sight, SoldierNoiseBroadcaster noise)
    {
        _context = context;
        _sight = sight;
        _noise = noise;
    }

    /// <summary>The count of pickup transfers made so far, read when a firer's round is made.</summary>
    public Func<long>? PickupsMade { get; set; }

    /// <summary>Whether a level is running; a round made outside one is anchored under its soldier's dynamic task.</summary>
    public bool LevelRunning { get; set; }

    /// <summary>Whether the current level walk marched any anchored round.</summary>
    public bool MarchedInWalk { get; private set; }

    /// <summary>Resets the per-walk marched mark before each level walk.</summary>
    public void BeginTick() => MarchedInWalk = false;

    /// <summary>Files a tracer report for the next march, up to the cap.</summary>
    public void FileTracer(GunShotTracer tracer)
    {
        ArgumentNullException.ThrowIfNull(tracer);
        if (_filed.Count < MaxFiledTracers)
        {
            _filed.Add(tracer);
        }
    }

    /// <summary>The live round task for each firer.</summary>
    public IReadOnlyDictionary<SoldierView, GunShotTask> GunShots => _gunShots;

    /// <summary>Whether the rounds march on the shared world: the sound windows and the world are wired.</summary>
    public bool MarchesRounds => _gunShotWorld is not null && _gunShotSounds is not null;

    /// <summary>Every tracer in flight: the filed ones first, then each firer's gun-shot task's tracers
    /// (<see cref="GunShotTask.Tracers"/>), in firing order.</summary>
    public IEnumerable<GunShotTracer> GunShotTracers
    {
        get
        {
            foreach (var filed in _filed)
            {
                yield return filed;
            }

            foreach (var pair in _gunShotOrder)
            {
                var gunShot = pair.Task;
                foreach (var round in gunShot.Tracers)
                {
                    yield return round;
                }
            }
        }
    }

    /// <summary>Switches the rounds onto the shared world: the sound windows, the world, and the action run after
    /// each march.</summary>
    public void SetGunShotWorld(IGunShotWorld world, GunShotSoundWindows sounds, Action? afterMarch)
    {
        _gunShotWorld = world;
        _gunShotSounds = sounds;
        _afterGunShots = afterMarch;
    }

    /// <summary>Empties the round bookkeeping for a level load.</summary>
    public void Clear()
    {
        _gunShots.Clear();
        _gunShotOrder.Clear();
        _anchors.Clear();
        _anchored.Clear();
        _madeBefore.Clear();
        _anchoredStale = true;
    }

    /// <summary>Moves an unanchored firer's round to the end of the order and records the transfer count it was
    /// made at.</summary>
    public void MadeNow(SoldierView view)
    {
        // Anchored rounds keep their place under their anchor and are never moved to the tail, so
        // only unanchored ones are reordered here.
        if (_gunShots.TryGetValue(view, out var task) && !_anchors.ContainsKey(task))
        {
            // A firer holds at most one entry in the order, so removing the first match and
            // appending moves him to the tail without leaving a duplicate.
            var last = _gunShotOrder.FindIndex(entry => ReferenceEquals(entry.Task, task));
            if (last >= 0)
            {
                _gunShotOrder.RemoveAt(last);
            }

            _gunShotOrder.Add((view, task));
            // The stored count is one past the current transfer count, so MarchTail hands
            // runMadeBefore a value that every transfer made before this round falls under. With
            // no PickupsMade hook the count reads as 0 and 1 is stored.
            _madeBefore[task] = (PickupsMade?.Invoke() ?? 0L) + 1;
        }
    }

    /// <summary>Adds a round task for a firer that does not have one yet. Outside a running level, and not under a
    /// guard generator, it is anchored under the soldier's dynamic task when he has one; otherwise it marches in
    /// the tail with its transfer count.</summary>
    public void AddGunShotTask(SoldierView view)
    {
        if (_gunShots.ContainsKey(view))
        {
            return;
        }

        var task = new GunShotTask();
        _gunShots[view] = task;
        _gunShotOrder.Add((view, task));
        // A round is anchored only while no level runs and no guard generator sits above the
        // soldier; every other round marches in the tail.
        if (!LevelRunning && !UnderGenerator(view.Soldier))
        {
            var anchor = DynamicChildOver(view.Soldier);
            if (anchor is not null)
            {
                _anchors[task] = anchor;
                // The per-anchor buckets now lack this round, so they must be rebuilt before the
                // next MarchUnder.
                _anchoredStale = true;
                return;
            }
        }

        // Only unanchored rounds get a transfer count; anchored ones return above and never appear
        // in _madeBefore.
        _madeBefore[task] = (PickupsMade?.Invoke() ?? 0L) + 1;
    }

    // Whether a guard generator task is among the task's ancestors.
    private static bool UnderGenerator(GameTask task)
    {
        for (var above = task.Parent; above is not null; above = above.Parent)
        {
            if (above is GuardGeneratorTask)
            {
                return true;
            }
        }

        return false;
    }

    // The position of `task` in `anchor`'s subtree in walk order, or -1.
    public static int OrderUnder(GameTask anchor, GameTask task)
    {
        var order = 0;
        // For example, with anchor A whose children are B (child C) and then D, the orders are A
        // 0, B 1, C 2, D 3, and a task outside the subtree gives -1.
        return SubtreeOrder(anchor, task, ref order) ? order : -1;
    }

    // Whether `sought` is in `at`'s subtree, counting the tasks passed along the way.
    private static bool SubtreeOrder(GameTask at, GameTask sought, ref int order)
    {
        if (ReferenceEquals(at, sought))
        {
            return true;
        }

        // The counter rises once for every task passed before the sought one, which gives its
        // preorder position.
        order++;
        for (var child = at.FirstChild; child is not null; child = child.NextSibling)
        {
            if (SubtreeOrder(child, sought, ref order))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rebuilds the per-anchor buckets from the firing order and sorts each bucket by its walk
    /// position under the anchor.
    /// </summary>
    private void OrderAnchored()
    {
        _anchoredStale = false;
        _anchored.Clear();
        foreach (var (view, task) in _gunShotOrder)
        {
            if (_anchors.TryGetValue(task, out var anchor))
            {
                if (!_anchored.TryGetValue(anchor, out var list))
                {
                    _anchored[anchor] = list = new List<(int, SoldierView, GunShotTask)>();
                }

                list.Add((OrderUnder(anchor, view.Soldier), view, task));
            }
        }

        foreach (var anchorRounds in _anchored.Values)
        {
            // This is a stable insertion sort, so rounds with equal positions keep their firing
            // order; a soldier no longer under his anchor gets -1 and sorts first.
            for (var index = 1; index < anchorRounds.Count; index++)
            {
                var item = anchorRounds[index];
                var hole = index - 1;
                while (hole >= 0 && anchorRounds[hole].Order > item.Order)
                {
                    anchorRounds[hole + 1] = anchorRounds[hole];
                    hole--;
                }

                anchorRounds[hole + 1] = item;
            }
        }
    }

    // The task itself or its ancestor whose parent is a dynamic task, or null when there is none.
    private static GameTask? DynamicChildOver(GameTask task)
    {
        var walk = task;
        // Walks upward until the parent is a DynamicTask. A task whose own parent is dynamic is
        // returned as itself, and a chain that reaches the root without one gives null.
        while (walk?.Parent is { } above)
        {
            if (above is DynamicTask)
            {
                return walk;
            }

            walk = above;
        }

        return null;
    }

    /// <summary>Marches the rounds anchored under <paramref name="anchor"/> whose order lies from
    /// <paramref name="from"/> up to, but not including, <paramref name="before"/>.</summary>
    public void MarchUnder(GameTask anchor, int from = int.MinValue, int before = int.MaxValue)
    {
        // With no anchors at all there is nothing to march, so the rebuild of the buckets is
        // skipped.
        if (_gunShotWorld is not { } world || _gunShotSounds is not { } sounds || _anchors.Count is 0)
        {
            return;
        }

        if (_anchoredStale)
        {
            OrderAnchored();
        }

        if (!_anchored.TryGetValue(anchor, out var rounds))
        {
            return;
        }

        for (var index = 0; index < rounds.Count; index++)
        {
            var (order, view, task) = rounds[index];
            // The range is half-open, so a walk that splits an anchor's subtree into spans with
            // shared bounds marches each round only once.
            if (order < from || order >= before)
            {
                continue;
            }

            March(view, task, world, sounds);
            MarchedInWalk = true;
        }
    }

    /// <summary>The tail segment: ages the filed tracers and marches the unanchored rounds in firing order, handing
    /// <paramref name="runMadeBefore"/> each round's transfer count before it and <see cref="long.MaxValue"/> at the
    /// end.</summary>
    public void MarchTail(Action<long>? runMadeBefore = null)
    {
        // Filed tracers age even when no world is wired, so they still expire.
        AgeFiled();
        if (_gunShotWorld is not { } world || _gunShotSounds is not { } sounds)
        {
            // The caller still gets its final long.MaxValue call without a world, so whatever it
            // waits to run is not left pending.
            runMadeBefore?.Invoke(long.MaxValue);
            return;
        }

        foreach (var (view, task) in _gunShotOrder)
        {
            if (!_anchors.ContainsKey(task))
            {
                // A round made before any count was recorded has no entry and triggers no
                // callback.
                if (runMadeBefore is not null && _madeBefore.TryGetValue(task, out var made))
                {
                    runMadeBefore(made);
                }

                March(view, task, world, sounds);
            }
        }

        if (runMadeBefore is not null)
        {
            runMadeBefore(long.MaxValue);
        }

        _afterGunShots?.Invoke();
    }

    // Drops the filed tracer reports whose life has run out and counts down the rest.
    private void AgeFiled()
    {
        // Tracers already at 0 are dropped before the countdown, so a tracer filed with Life n
        // survives n further agings.
        _filed.RemoveAll(tracer => tracer.Life is 0);
        foreach (var tracer in _filed)
        {
            tracer.Life--;
        }
    }

    // One task's gun-shot pass: a task without rounds only ages its tracers; otherwise the soldiers hear its rounds
    // pass and the task ticks.
    private void March(
        SoldierView view,
        GunShotTask task,
        IGunShotWorld world,
        GunShotSoundWindows sounds)
    {
        // A task without rounds still ages its tracers, so they fade out, but it does not tick and
        // nobody hears it.
        if (task.Rounds.Count is 0)
        {
            task.AgeTracers();
            return;
        }

        HearRoundsPassing(task.Rounds, view);
        task.Tick(_context.TickCount, _context.AiRandom, world, sounds);
    }

    /// <summary>The whole per-frame pass: ages the filed tracers, then marches every firer's rounds in firing
    /// order.</summary>
    public void MarchRounds()
    {
        AgeFiled();
        if (_gunShotWorld is not { } world || _gunShotSounds is not { } sounds)
        {
            return;
        }

        foreach (var (view, task) in _gunShotOrder)
        {
            March(view, task, world, sounds);
        }

        _afterGunShots?.Invoke();
    }

    /// <summary>Collects, for each round whose segment comes within search range of <paramref name="human"/>, the
    /// nearest point of the round's line to him when it lies within 16384 units; returns the count written.</summary>
    public static int RoundPointsNear(
        IReadOnlyList<GunShotRound> rounds,
        Vector3d human,
        Span<Vector3d> points)
    {
        var count = 0;
        foreach (var round in rounds)
        {
            // Stops once the span is full; any further rounds are not reported.
            if (count >= points.Length)
            {
                break;
            }

            // The X and Y spans are computed in double, while Z and the half of Y round through
            // float; the near-miss test depends on this exact mix.
            var dx = (double)round.Direction.X * round.Remaining;
            var dy = (double)round.Direction.Y * round.Remaining;
            var dz = round.Direction.Z * round.Remaining;
            var halfX = dx * 0.5;
            var halfY = (float)dy * 0.5;
            var halfZ = dz * 0.5;
            var deltaX = halfX + round.Position.X - human.X;
            var deltaY = halfY + round.Position.Y - human.Y;
            var deltaZ = halfZ + round.Position.Z - human.Z;
            // The segment is treated as a sphere around its midpoint. A round is kept when the
            // squared distance from that midpoint to the human is less than the squared
            // half-length plus 16384 squared.
            const double searchRangeSquared = 16384d * 16384d;
            if (!(halfX * halfX + halfY * halfY + halfZ * halfZ + searchRangeSquared > deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ))
            {
                continue;
            }

            var lengthSquared = dz * dz + dy * dy + dx * dx;
            // This is the projection onto the unbounded line, so the nearest point can lie outside
            // the segment. A round with Remaining 0 gives a 0/0 parameter, and its NaN point fails
            // the distance test.
            var parameter =
                ((human.Z - round.Position.Z) * dz + (human.Y - round.Position.Y) * dy + (human.X - round.Position.X) * dx)
                / lengthSquared;
            var nearest = new Vector3d(
                round.Position.X + parameter * dx,
                round.Position.Y + parameter * dy,
                round.Position.Z + dz * parameter);
            // 0x4000 is 16384, the same range as the sphere test.
            if (Vector3d.Distance(nearest, human) < 0x4000)
            {
                points[count++] = nearest;
            }
        }

        return count;
    }

    /// <summary>Casts a round against the active soldiers of other teams than the shooter's and returns the nearest
    /// one it strikes, with the hit.</summary>
    public bool TryCastRoundAtSoldiers(
        Vector3d origin,
        Vector3d end,
        SoldierView? shooter,
        int shooterTeam,
        out SoldierView? struck,
        out HumanHit hit)
    {
        struck = null;
        hit = default;
        _sight.RefreshEyesAlongRound(origin, end, shooterTeam, shooter);

        foreach (var squad in _context.Roster)
        {
            foreach (var agent in squad.Agents)
            {
                var soldier = agent.View;
                if (ReferenceEquals(soldier, shooter)
                    || soldier.Soldier.Team == shooterTeam
                    || !ConditionalContainerGate.IsTaskActive(soldier.Soldier))
                {
                    continue;
                }

                var bound = SoldierSightQueries.BoundUnitsOf(soldier);
                // A cheap bounding-sphere test runs first so that only nearby soldiers get the
                // full body cast.
                if (!SoldierSightQueries.SegmentMeetsSphere(origin, end, SoldierContext.OccupantOrigin(soldier), bound))
                {
                    continue;
                }

                var matrix = soldier.Orientation;
                var axis = new Vector3f(matrix.M12, matrix.M22, matrix.M32);
                var position = soldier.Position;
                var body = squad.Body.CollisionMesh;
                if (body is not null
                    ? HumanHitTest.TryCastMesh(
                        origin,
                        end,
                        position,
                        axis,
                        body,
                        soldier.PoseAhead(),
                        soldier.RootSample.Z,
                        out var candidate)
                    : HumanHitTest.TryCast(
                        origin,
                        end,
                        position,
                        axis,
                        soldier.PoseAhead(),
                        out candidate,
                        soldier.RootSample.Z))
                {
                    // Keeps the nearest strike; the first one found seeds the comparison.
                    if (struck is null || candidate.Distance < hit.Distance)
                    {
                        struck = soldier;
                        hit = candidate;
                    }
                }
            }
        }

        return struck is not null;
    }

    /// <summary>Shoots an AI round: every live, active soldier but the shooter is cast against, those lying well
    /// behind the world hit are skipped, and the nearest struck soldier that passes the weapon collision check takes
    /// the hit. The round's passage is reported to the noise broadcaster either way.</summary>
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
        // With no shooter, the eyes are refreshed as if the player's team fired.
        _sight.RefreshEyesAlongRound(origin, end, shooter?.Soldier.Team ?? _context.PlayerTeam, shooter);

        var shots = new List<(HumanHealth target, SoldierView soldier, HumanHit blood, double distance)>();
        foreach (var squad in _context.Roster)
        {
            foreach (var agent in squad.Agents)
            {
                var soldier = agent.View;
                if (!ConditionalContainerGate.IsTaskActive(soldier.Soldier))
                {
                    continue;
                }

                // Unlike TryCastRoundAtSoldiers, this skips no team, so the shooter's own
                // teammates can be struck.
                if (!ReferenceEquals(soldier, shooter))
                {
                    var target = _context.HealthOf(soldier);
                    if (!target.IsDead)
                    {
                        var matrix = soldier.Orientation;
                        var axis = new Vector3f(matrix.M12, matrix.M22, matrix.M32);
                        var headingXY = soldier.Position;
                        var body = squad.Body.CollisionMesh;
                        var terrainZ = soldier.RootSample.Z;
                        // The cast uses the soldier's position snapped to the ground height, not
                        // his raw Z.
                        var ground = _context.SnapToGround(headingXY.X, headingXY.Y, headingXY.Z);
                        var occupant = new Vector3d(headingXY.X, headingXY.Y, ground);
                        if (body is not null
                            ? HumanHitTest.TryCastMesh(
                                origin,
                                end,
                                occupant,
                                axis,
                                body,
                                soldier.Pose(),
                                terrainZ,
                                out var strike)
                            : HumanHitTest.TryCast(
                                origin,
                                end,
                                occupant,
                                axis,
                                soldier.Pose(),
                                out strike,
                                terrainZ))
                        {
                            var distance = strike.Distance;

                            // A world hit lying well nearer the round than the soldier shields him.
                            if (worldHit is { } worldRay && worldRay.Distance < distance - 40d)
                            {
                                continue;
                            }

                            shots.Add((target, soldier, strike, distance));
                        }
                    }
                }
            }
        }

        // When nothing is struck, the noise spans from the origin to the world hit if there is
        // one, otherwise to the round's end.
        var limit = worldHit is { Position: var struck } ? struck : end;
        if (shots.Count is 0)
        {
            HearRoundPassing(limit, null);
            return false;
        }

        shots.Sort((a, b) => a.distance.CompareTo(b.distance));
        // Candidates are tried from nearest to farthest. One that fails the weapon collision check
        // lets the round go on to the next, and only the first that passes takes the hit.
        foreach (var (_, soldier, blood, _) in shots)
        {
            var weaponCast = new WeaponCollisionQuery(shooter?.Soldier, null, hitProbability);
            if (soldier.Soldier.EvaluateWeaponCollision(ref weaponCast))
            {
                hit = blood;

                soldier.Soldier.WeaponHit(new Igi1WeaponHit(
                    blood,
                    origin,
                    end,
                    weapon.DamageFactor,
                    weapon.Category,
                    shooter,
                    false).ToShared());

                HearRoundPassing(blood.Position, soldier);
                return true;
            }
        }

        HearRoundPassing(limit, null);
        return false;

        // Rounds without a shooter are never reported to the noise broadcaster.
        void HearRoundPassing(Vector3d stop, SoldierView? struckSoldier)
        {
            if (shooter is not null)
            {
                _noise.NotifyRoundPassed(origin, stop, shooter, struckSoldier);
            }
        }
    }

    // Lets the soldiers hear the rounds passing near each active enemy of the shooter, and reports every near miss
    // as noise with the count of soldiers that heard it.
    private void HearRoundsPassing(IReadOnlyList<GunShotRound> rounds, SoldierView shooter)
    {
        var team = shooter.Soldier.Team;
        var shooterId = shooter.Soldier.Id;
        // At most 32 near points are gathered for each listener per pass.
        Span<Vector3d> points = stackalloc Vector3d[32];
        foreach (var (listener, _) in _context.Brains)
        {
            // Only enemies of the shooter are used as sampling positions. Each point found near
            // one of them is then offered to every active soldier but the shooter, allies
            // included.
            if (!ReferenceEquals(listener, shooter)
                && listener.Soldier.Team != team
                && ConditionalContainerGate.IsTaskActive(listener.Soldier))
            {
                var count = RoundPointsNear(rounds, SoldierContext.OccupantOrigin(listener), points);
                for (var index = 0; index < count; index++)
                {
                    var heard = 0;
                    foreach (var (hearer, brain) in _context.Brains)
                    {
                        if (!ReferenceEquals(hearer, shooter)
                            && ConditionalContainerGate.IsTaskActive(hearer.Soldier)
                            && brain.ReceiveRoundPassing(points[index], hearer.Soldier.Team != team, shooterId, shooter.Position))
                        {
                            heard++;
                        }
                    }

                    // Every near point is reported as noise, even when no soldier heard it.
                    _noise.ReportNoise("near-miss", heard, 8192d);
                }
            }
        }
    }
}
