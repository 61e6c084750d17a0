using System;
using System.Collections.Generic;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Config;

/// <summary>
/// The retail <c>TASKTYPE_*</c> identifiers — the TASKKEYB task kinds the
/// past-lesson review addresses (INPUT/TASKKEYB.H, FA&amp;A.H). A global QVM
/// enum, declared once per program. Names are the retail global symbol names,
/// so the declaration rides the same <c>QvmSymbol</c> slots the script reads.
/// </summary>
public sealed class TaskTypeConstants
{
    public const string Prefix = "TASKTYPE_";

    private readonly Dictionary<int, string> _names = [];

    /// <summary>
    /// Ids start at 1.
    /// </summary>
    private int _next = 1;

    /// <summary>
    /// Declares the program's <c>TASKTYPE_*</c> constants. A name a host native
    /// already placed is read back so the chord→name vocabulary matches the
    /// QVM's values; the rest are numbered past the highest explicit one.
    /// </summary>
    public void Declare(QvmProgram program, NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(natives);

        QvmSymbol symbol = default;
        // Host-placed symbols are read first; constants not yet placed take free ids after all of
        // them, in program order.
        List<string> pending = [];
        foreach (string? name in program.SymbolNames)
        {
            if (name is null || !name.StartsWith(Prefix, StringComparison.Ordinal))
            {
                continue;
            }

            // A value placed by the host is kept as it is and pushes the counter past it; for
            // example, an explicit 7 makes the next free id 8.
            if (natives.TryResolve(name, out symbol) && symbol.IsReadable)
            {
                int id = symbol.Read().ToInt32();
                _names[id] = name;
                _next = Math.Max(_next, id + 1);
            }
            else
            {
                pending.Add(name);
            }
        }

        foreach (string name in pending)
        {
            // A name not placed by the host gets the next free id and is registered, so the
            // script reads the same value this table records.
            natives.RegisterConstant(name, _next);
            _names[_next] = name;
            _next++;
        }
    }

    /// <summary>The retail name for <paramref name="id"/>, or empty for an unnamed id.</summary>
    public string NameOf(int id)
    {
        return _names.GetValueOrDefault(id, string.Empty);
    }

    /// <summary>
    /// Resets ids to start at 1 again, so the next Declare numbers from scratch.
    /// </summary>
    public void Clear()
    {
        _names.Clear();
        _next = 1;
    }
}
