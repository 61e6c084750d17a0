/*
 * Turns changes in polled game state into events. Each Observe call compares the player's damage
 * and death, soldier deaths, the alarm tasks and the computer objectives with the values kept from
 * the previous call, and raises an event for each change. The constructor records the starting
 * values, so only changes made after construction are reported. Soldiers are looked up anew on
 * every call, while the alarm tasks are collected once, at construction.
 */
namespace FentaTec.Game.Igi2.Player;

using FentaTec.Engine.Events;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Events;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.World;

/// <summary>
/// Observes the IGI domain objects and raises IGI events for downstream systems.
/// </summary>
/// <remarks>
/// The domain model never raises events itself: its observable state is polled, and each event
/// is raised only while it is heard.
/// </remarks>
internal sealed class Igi2EventWatch
{
    private readonly Igi2TitlePlayer _player;
    private readonly GameTask _level;
    private readonly GameEvents _events;
    private readonly Igi2AlarmControlTask[] _alarms;

    private float _damage;
    private bool _playerDead;
    private bool _alarm;
    private int _ticks;

    /// <summary>
    /// Holds the soldiers already reported dead; a soldier leaves the set when found alive again,
    /// so a second death is reported again.
    /// </summary>
    private readonly HashSet<Igi2HumanSoldierTask> _dead = [];
    /// <summary>
    /// Holds the last seen state of each objective, by its position in the list.
    /// </summary>
    private readonly List<MissionObjectiveState> _objectives = [];

    public Igi2EventWatch(Igi2TitlePlayer player, GameTask level, GameEvents events)
    {
        _player = player;
        _level = level;
        _events = events;
        _alarms = [.. level.Descendants().OfType<Igi2AlarmControlTask>()];

        _damage = player.Human.Damage.Damage;
        _playerDead = player.StandIn?.IsDead ?? player.Human.IsDead;
        _alarm = AnyAlarm();

        // Soldiers spawned already dead do not die during play and must not be reported.
        _dead.UnionWith(level.Descendants().OfType<Igi2HumanSoldierTask>().Where(soldier => IsDead(soldier)));
    }

    /// <summary>Samples the watched state once and raises an event for every detected change.</summary>
    public void Observe()
    {
        _ticks++;

        ObservePlayer();
        ObserveSoldiers();
        ObserveAlarm();
        ObserveObjectives();

        // The tick is raised only while it is heard.
        if (_events.IsHeard<LevelTicked>())
        {
            _events.Raise(new LevelTicked(_ticks));
        }
    }

    private void ObservePlayer()
    {
        Igi2HumanDamage damage = _player.Human.Damage;
        float health = damage.Damage;

        // Damage.Damage rises as the player is hurt, so only a rise is reported. The event carries
        // the rise and 1 - Damage/MaxDamage clamped to 0..1, or 0 when MaxDamage is not positive.
        // Example: MaxDamage 100, previous 20, now 50 gives 30 and 0.5.
        if (health > _damage && _events.IsHeard<PlayerDamaged>())
        {
            float fraction = damage.MaxDamage > 0f ? float.Clamp(1f - health / damage.MaxDamage, 0f, 1f) : 0f;
            _events.Raise(new PlayerDamaged(health - _damage, fraction));
        }

        // Updated even when nobody listens, so a later listener never receives damage taken
        // earlier.
        _damage = health;

        bool playerDead = _player.StandIn?.IsDead ?? _player.Human.IsDead;
        if (playerDead && !_playerDead && _events.IsHeard<PlayerKilled>())
        {
            _events.Raise(new PlayerKilled());
        }

        _playerDead = playerDead;
    }

    private void ObserveSoldiers()
    {
        // While HumanKilled is not heard, the set is not updated, so a soldier who died in the
        // meantime is reported once listening starts.
        if (!_events.IsHeard<HumanKilled>())
        {
            return;
        }

        foreach (Igi2HumanSoldierTask soldier in _level.Descendants().OfType<Igi2HumanSoldierTask>())
        {
            bool dead = IsDead(soldier);
            if (dead && _dead.Add(soldier))
            {
                _events.Raise(new HumanKilled(soldier.Id, soldier.Team));
            }
            else if (!dead)
            {
                _dead.Remove(soldier);
            }
        }
    }

    private void ObserveAlarm()
    {
        bool alarm = AnyAlarm();
        if (alarm != _alarm && _events.IsHeard<AlarmChanged>())
        {
            _events.Raise(new AlarmChanged(alarm));
        }

        _alarm = alarm;
    }

    private void ObserveObjectives()
    {
        Igi2.Computer.Igi2DefineComputerObjectiveTask? objectives = _player.Computer?.Objectives;
        if (objectives is null)
        {
            return;
        }

        IReadOnlyList<FentaTec.Game.Flow.ComputerObjective> items = objectives.Objectives;
        for (int i = 0; i < items.Count; i++)
        {
            FentaTec.Game.Flow.ComputerObjective objective = items[i];
            // Failed wins over complete when both are set.
            var state = objective.IsFailed
                ? MissionObjectiveState.Failed
                : objective.IsComplete
                    ? MissionObjectiveState.Complete
                    : MissionObjectiveState.Incomplete;

            // An objective seen for the first time is only recorded; events come only from later
            // changes at the same position.
            if (i >= _objectives.Count)
            {
                _objectives.Add(state);
            }
            else if (state != _objectives[i])
            {
                _objectives[i] = state;

                if (_events.IsHeard<ObjectiveChanged>())
                {
                    // Falls back to the resource key when there is no strings table or when the
                    // lookup returns null.
                    string? text = _player.Strings?.Get(objective.TextResource) ?? objective.TextResource;
                    _events.Raise(new ObjectiveChanged(i, state, text));
                }
            }
        }
    }

    private bool AnyAlarm()
    {
        foreach (Igi2AlarmControlTask alarm in _alarms)
        {
            if (alarm.IsAlarm)
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsDead(Igi2HumanSoldierTask soldier)
    {
        return soldier.Body?.IsDead == true || (soldier.StandIn?.IsDead ?? false);
    }
}
