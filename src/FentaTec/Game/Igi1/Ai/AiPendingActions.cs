/*
 * Keeps an ordered list of queued AI actions whose head, at index 0, sets the priority cap and is
 * considered first each tick. Push places an action at the head and Add at the tail. PopToPushable
 * unwinds the head down to the first pushable entry, and Tick runs the first action that has a
 * delegate.
 */
namespace FentaTec.Game.Igi1.Ai;
public sealed class AiPendingAction(int priority, int countdown, Action? run,
    bool pushable = false, string name = "")
{
    public int Priority { get; } = priority;
    public int Countdown { get; set; } = countdown;
    public bool Pushable { get; } = pushable;
    public string Name { get; } = name ?? throw new ArgumentNullException(nameof(name));
    public Action? Run { get; } = run;
}

public sealed class AiPendingActionList
{
    private readonly List<AiPendingAction> _actions = new();

    public IReadOnlyList<AiPendingAction> Actions => _actions;

    public bool HasPending => _actions.Count != 0;

    /// <summary>
    /// An empty list reports a cap of 24.
    /// </summary>
    public int PriorityCap => _actions.Count != 0 ? _actions[0].Priority : 24;

    public void Push(AiPendingAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        _actions.Insert(0, action);
    }
    public void Add(AiPendingAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        _actions.Add(action);
    }
    public void PopToPushable(Action<AiPendingAction> ended)
    {
        ArgumentNullException.ThrowIfNull(ended);
        // Each removed action is passed to ended after it leaves the list, in head-to-tail order;
        // the loop stops at the first pushable action or when the list is empty.
        while (_actions.Count != 0 && !_actions[0].Pushable)
        {
            var all = _actions[0];
            _actions.RemoveAt(0);
            ended(all);
        }
    }

    public void Clear() => _actions.Clear();

    public bool Remove(AiPendingAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return _actions.Remove(action);
    }
    public AiPendingAction? Tick()
    {
        var others = false;

        // Returning straight after run() keeps the loop from advancing an enumerator that run may
        // have invalidated by changing the list.
        foreach (var action in _actions)
        {
            if (action.Run is { } run)
            {
                run();
                return action;
            }
            // Only the first nonzero countdown ahead of the first runnable action drops, by one
            // per tick; null is returned when no action has a delegate.
            if (action.Countdown != 0 && !others)
            {
                others = true;
                action.Countdown = action.Countdown - 1;
            }
        }
        return null;
    }
}
