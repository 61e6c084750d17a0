/*
 * Holds a single spawn location, a position and a gamma heading, read from script arguments in
 * that order. Values can be read and written by script name, and other names go to the base task.
 * Areas collect these tasks as children, and the selector chooses among them.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Scripting;

namespace FentaTec.Game.Igi2.Multiplayer;

public sealed class Igi2SpawnPointTask : Igi2Task
{
    public const string TypeName = "SpawnPoint";

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Gamma")]
    public float Gamma { get; set; }

    protected override System.Collections.Generic.IReadOnlyList<TaskParameter> ScriptParameters
        => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // Position is read before Gamma, matching the table.
        Position = reader.ReadReal64x3();
        Gamma = reader.ReadReal32();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Position":
                value = Position;
                return true;
            case "Gamma":
                value = Gamma;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Position":
                if (value is Vector3d vectorValue0)
                {
                    Position = vectorValue0;
                    return true;
                }
                return false;
            case "Gamma":
                // Only a boxed float matches; a double 1.5 returns false and leaves Gamma
                // unchanged.
                if (value is float floatValue0)
                {
                    Gamma = floatValue0;
                    return true;
                }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// Must list the same names and types as the reads above, in the same order.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Gamma", ScriptParamType.Real32),
    ];
}
