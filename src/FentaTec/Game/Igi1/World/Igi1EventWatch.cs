/*
 * Tracks the mission state from one tick to the next and raises game events for what changed. The
 * constructor records a baseline: soldiers already dead, current damage, player death, alarm.
 * Because of this baseline, the first Observe call only reports changes made after the watcher was
 * created. Each Observe compares the live mission against the stored values, updates them, and
 * raises an event only when `IsHeard` says something listens.
 */
using FentaTec.Engine.Events;
using FentaTec.Game.Events;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>Publishes IGI 1's durable mission milestones from the scene it already owns.</summary>
internal sealed class Igi1EventWatch(MissionWorld mission, GameEvents events)
{
    /// <summary>
    /// Soldiers already dead at construction are seeded here so they are not reported as new kills;
    /// a null LevelRoot gives an empty set.
    /// </summary>
    private readonly HashSet<HumanSoldierTask> _dead = [.. mission.LevelRoot?.Descendants().OfType<HumanSoldierTask>()
        .Where(soldier => soldier.IsDead) ?? []];
    /// <summary>
    /// Grows by index the first time each objective is seen; that first sighting is stored without
    /// raising an event.
    /// </summary>
    private readonly List<MissionObjectiveState> _objectives = [];
    private float _damage = mission.PlayerLife.Health?.Damage ?? 0;
    private bool _playerDead = mission.IsPlayerDead;
    private bool _alarm = mission.Soldiers?.AnyAlarmOn ?? false;
    private int _ticks;

    /// <summary>Compares one tick against the last and raises the changes in a fixed order.</summary>
    public void Observe()
    {
        _ticks++;
        ObservePlayer();
        ObserveSoldiers();
        ObserveAlarm();
        ObserveObjectives();
        // The count starts at 1 on the first Observe.
        if (events.IsHeard<LevelTicked>()) events.Raise(new LevelTicked(_ticks));
    }

    private void ObservePlayer()
    {
        var health = mission.PlayerLife.Health;
        if (health is not null)
        {
            var damage = health.Damage;
            // Example: stored 10, now 25 raises PlayerDamaged(15, fraction). A drop in damage only
            // moves the baseline, and the baseline moves even when nobody listens, so no backlog
            // builds up.
            if (damage > _damage && events.IsHeard<PlayerDamaged>())
                events.Raise(new PlayerDamaged(damage - _damage, health.RemainingFraction));
            _damage = damage;
        }
        // Raised only on the false-to-true transition.
        if (mission.IsPlayerDead && !_playerDead && events.IsHeard<PlayerKilled>()) events.Raise(new PlayerKilled());
        _playerDead = mission.IsPlayerDead;
    }

    private void ObserveSoldiers()
    {
        // With no listener the set is left alone, so a soldier who died unheard is reported on the
        // first tick a listener exists, if still dead.
        if (!events.IsHeard<HumanKilled>() || mission.LevelRoot is null) return;
        foreach (var soldier in mission.LevelRoot.Descendants().OfType<HumanSoldierTask>())
            if (soldier.IsDead)
            {
                // Add is false for soldiers already in the set, so each death fires once; a
                // soldier seen alive again is removed and can fire again.
                if (_dead.Add(soldier)) events.Raise(new HumanKilled(soldier.Id, soldier.Team));
            }
            else _dead.Remove(soldier);
    }

    /// <summary>Fires only on a change; the initial placement flood is not an "alarm raised".</summary>
    private void ObserveAlarm()
    {
        var alarm = mission.Soldiers?.AnyAlarmOn ?? false;
        if (alarm != _alarm && events.IsHeard<AlarmChanged>()) events.Raise(new AlarmChanged(alarm));
        _alarm = alarm;
    }

    private void ObserveObjectives()
    {
        if (mission.Objectives is not { } runtime) return;
        var objectives = runtime.Objectives;
        for (var i = 0; i < objectives.Count; i++)
        {
            var state = objectives[i].State;
            if (i >= _objectives.Count) _objectives.Add(state);
            else if (state != _objectives[i])
            {
                _objectives[i] = state;
                if (events.IsHeard<ObjectiveChanged>()) events.Raise(new ObjectiveChanged(i, state, objectives[i].Text));
            }
        }
    }
}
