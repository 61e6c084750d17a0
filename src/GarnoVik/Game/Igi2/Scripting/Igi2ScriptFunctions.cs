using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using GarnoVik.Engine.Tasks;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Game.Igi2.Scripting;

/// <summary>One registered native, parsed from a line script or called by a machine.</summary>
public delegate QvmValue Igi2ScriptFunction(Igi2ScriptCall call);

/// <summary>
/// The native table a line script dispatches bare calls through.
/// </summary>
public sealed class Igi2ScriptFunctions
{
    private readonly Dictionary<string, Igi2ScriptFunction> _functions = new(StringComparer.Ordinal);

    /// <summary>The playing level, for the natives that act on the running world.</summary>
    public TaskTree? Level { get; set; }

    /// <summary>Adds a native to the table and registers it with the machine's natives.</summary>
    public void Register(NativeRegistry natives, string name, Igi2ScriptFunction function, int argumentCount)
    {
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(function);

        // Registering the same name again replaces the table entry. The same name is also
        // registered with natives.
        _functions[name] = function;
        // The registry wraps each machine call so that a single delegate serves both runtimes.
        natives.RegisterFunction(
            name,
            call => function(new Igi2ScriptCall(call)),
            argumentCount);
    }

    /// <summary>The native bound to <paramref name="name"/>, if this table binds one.</summary>
    public bool TryGet(string name, [NotNullWhen(true)] out Igi2ScriptFunction? function)
    {
        return _functions.TryGetValue(name, out function);
    }
}
