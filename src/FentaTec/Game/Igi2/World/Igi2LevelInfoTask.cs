/*
 * Holds the LEVELINFO script settings: two push buttons stored as bools and a model path, with no
 * behaviour of their own. BindScriptParameters reads them in the table's order. TryGetScriptValue
 * and TrySetScriptValue expose them under their script names and pass other names to the base
 * class.
 */
using System;
using System.Collections.Generic;
using FentaTec.Engine.Tasks;
using FentaTec.Game;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// IGI2's LEVELINFO co-task with its update, mission-model saving and model path settings.
/// </summary>
public sealed class Igi2LevelInfoTask : Igi2Task
{
    public const string TypeName = "LevelInfo";

    [ScriptParam(ScriptParamType.PushButton, "Update info")] public bool UpdateInfo { get; set; }
    [ScriptParam(ScriptParamType.PushButton, "Save mission models")] public bool SaveMissionModels { get; set; }
    /// <summary>
    /// This stays an empty string until a script value is bound or set. TrySetScriptValue cannot
    /// store null here, because a null value fails the string pattern.
    /// </summary>
    [ScriptParam(ScriptParamType.String256, "Model path")] public string ModelPath { get; set; } = string.Empty;

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        UpdateInfo = reader.ReadBool8();
        SaveMissionModels = reader.ReadBool8();
        // The string is read after the two bools to match the parameter table order.
        ModelPath = reader.ReadString();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Update info": value = UpdateInfo; return true;
            case "Save mission models": value = SaveMissionModels; return true;
            case "Model path": value = ModelPath; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Update info" when value is bool update: UpdateInfo = update; return true;
            case "Save mission models" when value is bool save: SaveMissionModels = save; return true;
            case "Model path" when value is string path: ModelPath = path; return true;
            // A recognised name with a wrong-typed value returns false here, so the mismatch never
            // reaches the base handler.
            case "Update info" or "Save mission models" or "Model path": return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }

    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new("Update info", ScriptParamType.PushButton),
        new("Save mission models", ScriptParamType.PushButton),
        new("Model path", ScriptParamType.String256),
    };
}
