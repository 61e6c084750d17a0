/*
 * Reads a plantable C4 zone's placement and activation expression from level script arguments,
 * then builds an oriented box from them once parsing ends. BindScriptParameters fills the four
 * properties in script order, OnParsed turns Position, Orientation and Dimensions into the box,
 * and IsInside tests points against that box with the current Position. TryGetScriptValue and
 * TrySetScriptValue let script code read and write the same four values by their script names.
 * IsInside relies on OnParsed having built the box first.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Scripting;

namespace FentaTec.Game.Igi2.Multiplayer;

/// <summary>
/// Volume where the C4 bomb can be planted, gated by ActiveExpression.
/// </summary>
public sealed class Igi2C4BombAreaTask : Igi2Task
{
    public const string TypeName = "C4BombArea";

    /// <summary>
    /// Set only in OnParsed, so a later change to Orientation or Dimensions through
    /// TrySetScriptValue does not reach the box until OnParsed runs again.
    /// </summary>
    private Igi2OrientedBox _box;
    [ScriptParam(ScriptParamType.VarString, "Active Expression")]
    public string ActiveExpression { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "Dimensions")]
    public Vector3f Dimensions { get; set; }

    /// <summary>
    /// Uses the box built in OnParsed, offset by the current Position.
    /// </summary>
    public bool IsInside(Vector3d point)
    {
        return this._box.IsInside(point, this.Position);
    }

    protected override void OnParsed()
    {
        // Runs after binding, so the box is built from the values just read from the script.
        this._box = Igi2OrientedBox.From(this.Position, this.Orientation, this.Dimensions);
    }

    protected override System.Collections.Generic.IReadOnlyList<TaskParameter> ScriptParameters
        => GeneratedScriptParameters;

    /// <summary>
    /// Unlike the declaration order, the script stores ActiveExpression last. The reads must follow
    /// the script, not the property order.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        Dimensions = reader.ReadReal32x3();
        ActiveExpression = reader.ReadString();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Position":
                value = Position;
                return true;
            case "Orientation":
                value = Orientation;
                return true;
            // This task's key is spelled "Dimensions", unlike SpawnArea's "Dimentions". Each task
            // must keep its own spelling.
            case "Dimensions":
                value = Dimensions;
                return true;
            case "Active Expression":
                value = ActiveExpression;
                return true;
            default:
                // Names not handled here fall back to the base task's lookup.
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
                // A value of the wrong type, such as a Vector3f for Position, leaves the property
                // unchanged and returns false without trying the base task.
                return false;
            case "Orientation":
                if (value is Vector3f vectorValue1)
                {
                    Orientation = vectorValue1;
                    return true;
                }
                return false;
            case "Dimensions":
                if (value is Vector3f vectorValue2)
                {
                    Dimensions = vectorValue2;
                    return true;
                }
                return false;
            case "Active Expression":
                if (value is string stringValue0)
                {
                    ActiveExpression = stringValue0;
                    return true;
                }
                return false;
            default:
                // Only names not matched above reach the base, so a known name with a bad value
                // never does.
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// Each name here must match the case labels in both switch statements, such as "Active
    /// Expression" with its space, which differs from the property name.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Orientation", ScriptParamType.Real32x9),
        new("Dimensions", ScriptParamType.Real32x3),
        new("Active Expression", ScriptParamType.VarString),
    ];
}
