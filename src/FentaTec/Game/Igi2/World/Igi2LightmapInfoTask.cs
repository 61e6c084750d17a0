/*
 * Holds the LIGHTMAPINFO settings and, once parsing completes, pushes its indoor ambient colour
 * onto a parent BUILDING task. The other two settings are only stored. They are exposed through
 * the script get/set methods, which pass unknown names to the base class.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// A cross-reference to the lightmap baker data embedded in LIST.IGM. Its ambient colour
/// is deliberately the only authored setting copied onto its enclosing BUILDING.
/// </summary>
public sealed class Igi2LightmapInfoTask : Igi2Task
{
    public const string TypeName = "LightmapInfo";

    /// <summary>
    /// This is 150 unless a script value replaces it.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "Hemicube resolution")] public int HemicubeResolution { get; set; } = 150;
    [ScriptParam(ScriptParamType.Rgb, "Indoors ambient light")] public Vector3f IndoorsAmbient { get; set; }
    [ScriptParam(ScriptParamType.VarString, "Filename")] public string Filename { get; set; } = string.Empty;

    protected override void OnParsed()
    {
        // Only a direct parent that is an Igi2BuildingTask is updated; any other parent leaves
        // that building's ambient untouched. A later TrySetScriptValue on the indoor ambient does
        // not repeat this copy by itself.
        if (Parent is Igi2BuildingTask building) building.InsideAmbient = IndoorsAmbient;
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        HemicubeResolution = reader.ReadInt32();
        IndoorsAmbient = reader.ReadReal32x3();
        // Each read takes the next value, so this order must match the parameter table below.
        Filename = reader.ReadString();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Hemicube resolution": value = HemicubeResolution; return true;
            case "Indoors ambient light": value = IndoorsAmbient; return true;
            case "Filename": value = Filename; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Hemicube resolution" when value is int resolution: HemicubeResolution = resolution; return true;
            case "Indoors ambient light" when value is Vector3f colour: IndoorsAmbient = colour; return true;
            case "Filename" when value is string path: Filename = path; return true;
            // Recognised names with wrong-typed values return false rather than falling through to
            // the base class.
            case "Hemicube resolution" or "Indoors ambient light" or "Filename": return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }

    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new("Hemicube resolution", ScriptParamType.Int32),
        new("Indoors ambient light", ScriptParamType.Rgb),
        new("Filename", ScriptParamType.VarString),
    };
}
