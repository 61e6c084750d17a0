/*
 * Wraps saved states in three ways: a group that forwards writing, reading and load completion to
 * its states in list order, a wrapper that runs a callback after its inner state finishes loading,
 * and an adapter whose one delegate serves both saving and loading through a StateExchange.
 */
using System;
using System.Collections.Generic;

namespace FentaTec.Game.Saves;

/// <summary>Several saved states written and read back as one.</summary>
public sealed class SavedStateGroup : ISavedState
{
    private readonly List<ISavedState> _states;

    public SavedStateGroup(IEnumerable<ISavedState> states)
    {
        // The states are copied into a new list, so later changes to the passed sequence do not
        // reach the group.
        _states = new List<ISavedState>(states ?? throw new ArgumentNullException(nameof(states)));
    }

    public IReadOnlyList<ISavedState> States => _states;

    public void Add(ISavedState state)
    {
        _states.Add(state ?? throw new ArgumentNullException(nameof(state)));
    }

    /// <summary>Whether the states are saved along with their parent.</summary>
    public bool IsSavedWithParent { get; init; }

    public void WriteState(StateWriter writer)
    {
        foreach (ISavedState state in _states)
        {
            state.WriteState(writer);
        }
    }

    public void ReadState(StateReader reader)
    {
        // Each state takes its arguments from the shared reader where the previous one stopped, so
        // reading must follow the order writing used.
        foreach (ISavedState state in _states)
        {
            state.ReadState(reader);
        }
    }

    public void LoadDone()
    {
        foreach (ISavedState state in _states)
        {
            state.LoadDone();
        }
    }
}

/// <summary>A saved state with a callback once the tree is read.</summary>
public sealed class SavedStateThen : ISavedState
{
    private readonly ISavedState _state;
    private readonly Action _done;

    public SavedStateThen(ISavedState state, Action done)
    {
        _state = state;
        _done = done;
    }

    public void WriteState(StateWriter writer) => _state.WriteState(writer);
    public void ReadState(StateReader reader) => _state.ReadState(reader);

    public void LoadDone()
    {
        _state.LoadDone();
        // The callback runs only after the inner LoadDone returns.
        _done();
    }
}

/// <summary>A saved state whose call is exchanged through one delegate.</summary>
public sealed class ExchangedState : IExchangedState
{
    private readonly Action<StateExchange> _exchange;

    public ExchangedState(Action<StateExchange> exchange)
    {
        _exchange = exchange ?? throw new ArgumentNullException(nameof(exchange));
    }

    /// <summary>
    /// The same delegate saves and loads, and the exchange's IsReading tells which one is
    /// happening.
    /// </summary>
    public void Exchange(StateExchange exchange) => _exchange(exchange);
}
