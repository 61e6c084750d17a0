/*
 * Describes a team spawn area as an oriented box, together with the spawn points nested under it.
 * Script parameters are bound positionally, then OnParsed builds the cached box from position,
 * orientation and dimensions, and IsInside tests points against that box. Points returns the child
 * spawn-point tasks that Igi2SpawnSelector chooses from. Get and set work by exact script name,
 * and unknown names go to the base task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Scripting;

namespace FentaTec.Game.Igi2.Multiplayer;

public sealed class Igi2SpawnAreaTask : Igi2Task
{
    public const string TypeName = "SpawnArea";

    /// <summary>
    /// Built only in OnParsed. Setting Position, Orientation or Dimensions later through
    /// TrySetScriptValue does not rebuild it.
    /// </summary>
    private Igi2OrientedBox _box;

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    /// <summary>
    /// The script name is spelled "Dimentions" here, in both switches and in the table. All four
    /// must stay identical for lookups to match.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32x3, "Dimentions")]
    public Vector3f Dimensions { get; set; }

    [ScriptParam(ScriptParamType.Real64x3, "Camera Position")]
    public Vector3d CameraPosition { get; set; }

    [ScriptParam(ScriptParamType.Real32x9, "Camera Orientation")]
    public Vector3f CameraOrientation { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Team")]
    public int Team { get; set; }

    public bool IsInside(Vector3d point)
    {
        // Position is passed separately, so the test uses the current Position even if it changed
        // after the box was built.
        return this._box.IsInside(point, this.Position);
    }

    public IEnumerable<Igi2SpawnPointTask> Points()
    {
        // Only children of the spawn-point type are returned, in child order. A fresh query runs
        // on every call.
        return this.Children.OfType<Igi2SpawnPointTask>();
    }

    protected override void OnParsed()
    {
        // Requires the three parameters to be bound already, so it must run after
        // BindScriptParameters.
        this._box = Igi2OrientedBox.From(this.Position, this.Orientation, this.Dimensions);
    }

    protected override System.Collections.Generic.IReadOnlyList<TaskParameter> ScriptParameters
        => GeneratedScriptParameters;

    /// <summary>
    /// Orientation, a Real32x9, takes three values, the argument count the type table gives it,
    /// so the cursor moves past three values before Dimensions is read.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // The reads follow the table order, so any change to one must be made in the other too.
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        Dimensions = reader.ReadReal32x3();
        CameraPosition = reader.ReadReal64x3();
        CameraOrientation = reader.ReadReal32x9();
        // Team is read last, after the second orientation block.
        Team = reader.ReadInt32();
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
            case "Dimentions":
                value = Dimensions;
                return true;
            case "Camera Position":
                value = CameraPosition;
                return true;
            case "Camera Orientation":
                value = CameraOrientation;
                return true;
            case "Team":
                value = Team;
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
            case "Orientation":
                // Orientation only accepts a Vector3f, matching the type it is stored as rather
                // than its Real32x9 script type.
                if (value is Vector3f vectorValue1)
                {
                    Orientation = vectorValue1;
                    return true;
                }
                return false;
            case "Dimentions":
                if (value is Vector3f vectorValue2)
                {
                    Dimensions = vectorValue2;
                    return true;
                }
                return false;
            case "Camera Position":
                if (value is Vector3d vectorValue3)
                {
                    CameraPosition = vectorValue3;
                    return true;
                }
                return false;
            case "Camera Orientation":
                if (value is Vector3f vectorValue4)
                {
                    CameraOrientation = vectorValue4;
                    return true;
                }
                return false;
            case "Team":
                if (value is int intValue0)
                {
                    Team = intValue0;
                    return true;
                }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// Same order and types as BindScriptParameters.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Orientation", ScriptParamType.Real32x9),
        new("Dimentions", ScriptParamType.Real32x3),
        new("Camera Position", ScriptParamType.Real64x3),
        new("Camera Orientation", ScriptParamType.Real32x9),
        new("Team", ScriptParamType.Int32),
    ];
}
