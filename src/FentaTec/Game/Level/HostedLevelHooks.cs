/*
 * Keeps two lists of callbacks, one run by RunTick and one by RunLeave. Nothing here removes a
 * registered callback.
 */
using System;
using System.Collections.Generic;

namespace FentaTec.Game.Level;

public sealed class HostedLevelHooks
{
    private readonly List<Action> _eachTick = [];
    private readonly List<Action> _onLeave = [];

    public void EachTick(Action action)
    {
        _eachTick.Add(action ?? throw new ArgumentNullException(nameof(action)));
    }

    public void OnLeave(Action action)
    {
        _onLeave.Add(action ?? throw new ArgumentNullException(nameof(action)));
    }

    public void RunTick()
    {
        // Hooks run in the order they were added. An exception from one skips the rest of that
        // pass, and adding a hook from inside a hook makes the list enumerator throw.
        foreach (Action hook in _eachTick)
        {
            hook();
        }
    }

    public void RunLeave()
    {
        foreach (Action hook in _onLeave)
        {
            hook();
        }
    }
}
