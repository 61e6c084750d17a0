/*
 * Keeps the tracked humans in step with what the host offers each tick, registers living enemies
 * and fallen friends into detection slots, and sweeps them with the eye. A human missing from an
 * offer is unregistered and forgotten. A missing target is replaced by the first offered human.
 * When a behaviour has senses, each slot's visibility is the behaviour's verdict, and the raw
 * sweep result is kept on the tracked human.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi1.Ai;

public sealed partial class Igi1HumanAi
{
    public void SetLineOfSight(LineOfSight? sight) => _sight = sight;

    /// <summary>Reports each sight probe of the sweep.</summary>
    public Action<Vector3d, Vector3d, int>? SightCast { get; set; }

    public void SetEyeTransform(Func<Vector3d>? eyePosition, Func<Matrix3f>? eyeOrientation)
    {
        _eyePosition = eyePosition;
        _eyeOrientation = eyeOrientation;
    }

    /// <summary>Probes whether the guard would detect an eye at the given point.</summary>
    public (double, bool, bool, bool, bool) ProbeDetection(Vector3d enemyEye)
    {
        // Samples a fresh eye snapshot without touching any slot. The distance is measured from
        // the body position, not from the eye.
        var snapshot = Vision.Capture(EyePosition(), EyeOrientation(), Alerted);
        var inView = snapshot.IsVisible(enemyEye);
        var lineClear = _sight == null || _sight(EyePosition(), enemyEye, _targetId);
        return (Vector3d.Distance(Position, enemyEye), inView, lineClear, Alerted, TargetSlot.IsVisible);
    }

    private void OfferReferences(List<AiHumanReference> humans)
    {
        var offered = _offeredScratch;
        offered.Clear();
        foreach (var human in humans)
        {
            offered.Add(human.Id);
            if (_tracked.TryGetValue(human.Id, out var tracked))
                tracked.Offer(human);
            else
                _tracked[human.Id] = new Igi1AiTrackedHuman(human);
        }

        DropDeparted(offered);
        // Keeps the target when it is still tracked. Otherwise the first offered human becomes the
        // target.
        if (!_tracked.ContainsKey(_targetId) && humans.Count > 0)
            _targetId = humans[0].Id;
    }

    private void OfferCandidates(IReadOnlyList<AiDetectionCandidate> candidates)
    {
        var offered = _offeredScratch;
        offered.Clear();
        foreach (var candidate in candidates)
        {
            offered.Add(candidate.Id);
            if (_tracked.TryGetValue(candidate.Id, out var tracked))
                tracked.Candidate = candidate;
            else
                _tracked[candidate.Id] = new Igi1AiTrackedHuman(candidate);
        }

        DropDeparted(offered);
        if (!_tracked.ContainsKey(_targetId) && candidates.Count > 0)
            _targetId = candidates[0].Id;
    }

    private void DropDeparted(HashSet<int> offered)
    {
        // Departed ids are gathered first, because the dictionary cannot be changed while its keys
        // are enumerated.
        var departed = _departedScratch;
        departed.Clear();
        foreach (var id in _tracked.Keys)
        {
            if (!offered.Contains(id))
                departed.Add(id);
        }

        foreach (var id in departed)
        {
            Unregister(_tracked[id]);
            _tracked.Remove(id);
        }
    }

    /// <summary>Sweeps the registered humans with the eye; sensing behaviours decide the final sight.</summary>
    private void Scan(int tick)
    {
        // Registration runs first, so humans newly offered this tick are swept in the same scan.
        Register(tick);
        Eye = Vision.Capture(EyePosition(), EyeOrientation(), Alerted);
        var snapshot = Eye;
        var eye = EyePosition();
        foreach (var human in _enemies.Concat(_fallenFriends))
        {
            var mark = human.Candidate.Mark;
            var looked = human.Candidate.Id;
            var senses = Behaviours is { HasSenses: true } behaviours ? behaviours : null;
            // The slot held the behaviour's verdict from the last scan. Restoring the raw sweep
            // result keeps the schedule working on its own earlier result.
            if (senses is not null)
                human.Slot.IsVisible = human.SweepVisible;
            // The schedule calls the cone test and the ray probe only when its slot cooldowns
            // allow. The returned line-clear value is handed to the behaviour.
            var lineClear = _schedule.Sweep(
                human.Slot,
                () => snapshot.IsVisible(mark),
                () =>
                {
                    SightCast?.Invoke(eye, mark, looked);
                    return _sight == null || _sight(eye, mark, looked);
                },
                Vector3d.Distance(eye, mark));
            if (senses is not null)
            {
                human.SweepVisible = human.Slot.IsVisible;
                human.Slot.IsVisible = senses.Sighting(new GuardSighting(
                    human.Candidate, human.SweepVisible, human.Slot.IsInCone, lineClear, snapshot, tick));
            }
        }
    }

    /// <summary>Registers living enemies and fallen friends; unregisters everyone else.</summary>
    private void Register(int tick)
    {
        foreach (var human in _tracked.Values)
        {
            var otherSide = human.OtherSide;
            var alive = human.Alive;
            // Enemies must be on the other side and alive. Fallen friends must be on the same side
            // and dead. Anyone else is unregistered, including a registered enemy who has died.
            var list = otherSide && alive ? _enemies : !otherSide && !alive ? _fallenFriends : null;
            if (list is null)
                Unregister(human);
            else if (!human.Slot.IsRegistered)
            {
                // Only newly registered humans are added, so the lists hold no duplicates.
                human.Slot.Register(tick);
                list.Add(human);
            }
        }
    }

    private void Unregister(Igi1AiTrackedHuman human)
    {
        human.Slot.IsVisible = false;
        human.Slot.IsInCone = false;
        human.Slot.Unregister();
        _enemies.Remove(human);
        _fallenFriends.Remove(human);
    }

    private void PostDetection(AiEvent type, Igi1AiTrackedHuman human)
    {
        // The event is placed at the human's feet, and the human's id serves as both source and
        // subject.
        Events.Post(
            new AiEventRecord(
                type, -1, AiEventFilter.None, 0f, human.Candidate.Feet, human.Candidate.Id, human.Candidate.Id),
            0);
    }
}
