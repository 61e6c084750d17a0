using System;

namespace FentaTec.Frontend.Settings;

/// <summary>Re-entry guard for two-way widget bindings.</summary>
internal sealed class BindingGate
{
    /// <summary>Whether a binding side is currently applying a value — skip re-applying the other side.</summary>
    public bool Busy { get; private set; }

    /// <summary>Run <paramref name="action"/> with the gate closed against recursion.</summary>
    public void Run(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Nested calls are dropped rather than queued, so a value applied while busy is lost. Busy
        // resets in finally even when the action throws.
        if (Busy) return;
        Busy = true;
        try { action(); }
        finally { Busy = false; }
    }
}
