/*
 * Holds the six script parameters of a network objective and exposes them by their script names.
 * BindScriptParameters reads them positionally from a ScriptArgumentReader in one fixed order.
 * TryGetScriptValue and TrySetScriptValue look them up by exact display name and pass any other
 * name to the base task. The static table lists the same names and types in the same order, and
 * ScriptParameters returns it.
 */
using System;
using System.Collections.Generic;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Scripting;

namespace FentaTec.Game.Igi2.Multiplayer;

public sealed class Igi2NetworkObjectiveTask : Igi2Task
{
    /// <summary>
    /// The script type name under which this task is known.
    /// </summary>
    public const string TypeName = "Network_Objective";

    /// <summary>
    /// Each attribute's display name must equal the matching case label in both switches and the
    /// entry in the static table.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Objective Expression")]
    public string ObjectiveExpression { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Objective Failed Expression")]
    public string FailedExpression { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Int32, "Order number for objective")]
    public int Order { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Team this objective is for")]
    public int Team { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Time for objective")]
    public int Time { get; set; }

    [ScriptParam(ScriptParamType.Bool8, "Is the c4 bomb required for this objective")]
    public bool NeedsC4 { get; set; }

    protected override System.Collections.Generic.IReadOnlyList<TaskParameter> ScriptParameters
        => GeneratedScriptParameters;

    /// <summary>
    /// Values are read strictly in sequence, so the order here must match the table and the data.
    /// If two reads are swapped, every later field is filled from the wrong bytes.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // A null reader throws before any field is assigned.
        ArgumentNullException.ThrowIfNull(reader);

        // Both expressions are stored as read; nothing here parses or checks them.
        ObjectiveExpression = reader.ReadString();
        FailedExpression = reader.ReadString();
        Order = reader.ReadInt32();
        Team = reader.ReadInt32();
        Time = reader.ReadInt32();
        NeedsC4 = reader.ReadBool8();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        // The switch compares names by exact, case-sensitive match, so "order number for
        // objective" falls through to the base.
        switch (name)
        {
            case "Objective Expression":
                value = ObjectiveExpression;
                return true;
            case "Objective Failed Expression":
                value = FailedExpression;
                return true;
            case "Order number for objective":
                value = Order;
                return true;
            case "Team this objective is for":
                value = Team;
                return true;
            case "Time for objective":
                value = Time;
                return true;
            case "Is the c4 bomb required for this objective":
                value = NeedsC4;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        // A value of the wrong runtime type returns false and leaves the property unchanged. For
        // example, a boxed long 5 for "Order number for objective" fails the int pattern and is
        // not converted.
        switch (name)
        {
            case "Objective Expression":
                if (value is string stringValue0)
                {
                    ObjectiveExpression = stringValue0;
                    return true;
                }
                return false;
            case "Objective Failed Expression":
                if (value is string stringValue1)
                {
                    FailedExpression = stringValue1;
                    return true;
                }
                return false;
            case "Order number for objective":
                if (value is int intValue0)
                {
                    Order = intValue0;
                    return true;
                }
                return false;
            case "Team this objective is for":
                if (value is int intValue1)
                {
                    Team = intValue1;
                    return true;
                }
                return false;
            case "Time for objective":
                if (value is int intValue2)
                {
                    Time = intValue2;
                    return true;
                }
                return false;
            case "Is the c4 bomb required for this objective":
                // Only a boxed bool matches; an integer 1 returns false.
                if (value is bool boolValue0)
                {
                    NeedsC4 = boolValue0;
                    return true;
                }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// The order and types here mirror BindScriptParameters, and both must change together.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Objective Expression", ScriptParamType.VarString),
        new("Objective Failed Expression", ScriptParamType.VarString),
        new("Order number for objective", ScriptParamType.Int32),
        new("Team this objective is for", ScriptParamType.Int32),
        new("Time for objective", ScriptParamType.Int32),
        new("Is the c4 bomb required for this objective", ScriptParamType.Bool8),
    ];
}
