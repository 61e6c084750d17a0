/*
 * Holds a networked mission task's three script parameters: the start camera position and
 * orientation and the mission violated expression. They are read in one pass from a script
 * argument reader, and can also be read or replaced one at a time by parameter name, with names
 * this type does not know passed on to the base task.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2.Multiplayer;

/// <summary>
/// `Network_Mission`: the arena's start camera and its mission violated expression.
/// </summary>
public sealed class Igi2NetworkMissionTask : Igi2Task
{
    public const string TypeName = "Network_Mission";

    /// <summary>The mission start camera's position.</summary>
    [ScriptParam(ScriptParamType.Real64x3, "Start Camera Position")]
    public Vector3d StartCameraPosition { get; set; }

    /// <summary>The mission start camera's orientation.</summary>
    [ScriptParam(ScriptParamType.Real32x9, "Start Camera Orientation")]
    public Vector3f StartCameraOrientation { get; set; }


    /// <summary>
    /// The entries' names and order must match the reads in BindScriptParameters and the names in
    /// the get and set switches, since each value is taken from the reader in this sequence.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters = [
        new("Start Camera Position", ScriptParamType.Real64x3),
        new("Start Camera Orientation", ScriptParamType.Real32x9),
        new("Mission Violated Expression", ScriptParamType.VarString),
    ];

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters; protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        StartCameraPosition = reader.ReadReal64x3();
        StartCameraOrientation = reader.ReadReal32x9();
        MissionViolatedExpression = reader.ReadString();
    }

    /// <summary>The mission violated expression.</summary>
    [ScriptParam(ScriptParamType.VarString, "Mission Violated Expression")]
    public string MissionViolatedExpression { get; set; } = string.Empty;
    /// <inheritdoc/>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Start Camera Position": value = StartCameraPosition; return true;
            case "Start Camera Orientation": value = StartCameraOrientation; return true;
            case "Mission Violated Expression": value = MissionViolatedExpression; return true;
            // Unmatched names defer to the base task, which decides the result and the out value.
            default: return base.TryGetScriptValue(name, out value);
        }
    }
    /// <inheritdoc/>
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            // A value of the wrong type makes the call return false and leaves the property
            // unchanged; it is not passed on to the base task.
            case "Start Camera Position": if (value is Vector3d tc_0) { StartCameraPosition = tc_0; return true; } return false;
            case "Start Camera Orientation": if (value is Vector3f tc_1) { StartCameraOrientation = tc_1; return true; } return false;
            case "Mission Violated Expression": if (value is string tc_2) { MissionViolatedExpression = tc_2; return true; } return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }
}
