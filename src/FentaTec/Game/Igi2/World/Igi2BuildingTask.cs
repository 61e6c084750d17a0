/*
 * Holds a placed building read from script parameters: a model name, position, orientation and
 * inside ambient value. Running it does no work of its own and passes control to the level to run
 * the task's children. The same four names appear in the parameter list, the reads in
 * BindScriptParameters and the TryGet and TrySet switches.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;

namespace FentaTec.Game.Igi2.World;

public sealed class Igi2BuildingTask : Igi2Task, IIgi2PlacedTask
{
    public const string TypeName = "Building";

    /// <summary>
    /// Listed in the same order that BindScriptParameters reads them: Position, Orientation, Model,
    /// Inside ambient.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new TaskParameter("Position", ScriptParamType.Real64x3),
        new TaskParameter("Orientation", ScriptParamType.Real32x9),
        new TaskParameter("Model", ScriptParamType.VarString),
        new TaskParameter("Inside ambient", ScriptParamType.Real32x3)
    ];

    /// <summary>
    /// Holds an empty string, not null, until a script value sets it.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Model")]
    public string Model { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "Inside ambient")]
    public Vector3f InsideAmbient { get; set; }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// The building's children run only through this call.
    /// </summary>
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        level.RunChildren(this);
    }

    /// <summary>
    /// The reads follow the parameter list in order, each taking the next value from the reader.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        Model = reader.ReadString();
        InsideAmbient = reader.ReadReal32x3();
    }

    /// <summary>
    /// Returns the boxed property for one of the four labels; the base task resolves any other
    /// name.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Position":
                value = Position;
                return true;
            case "Orientation":
                value = Orientation;
                return true;
            case "Model":
                value = Model;
                return true;
            case "Inside ambient":
                value = InsideAmbient;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A value of the wrong type returns false and leaves the property unchanged. A null Model is
    /// refused too, because null fails the string pattern.
    /// </summary>
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Position":
                if (value is not Vector3d position)
                    return false;
                Position = position;
                return true;
            case "Orientation":
                if (value is not Vector3f orientation)
                    return false;
                Orientation = orientation;
                return true;
            case "Model":
                if (value is not string model)
                    return false;
                Model = model;
                return true;
            case "Inside ambient":
                if (value is not Vector3f insideAmbient)
                    return false;
                InsideAmbient = insideAmbient;
                return true;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
