/*
 * Script task for the outer HumanAIConfig row; it carries one boolean that scripts bind by
 * position and read or write by name.
 */
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// <c>HumanAIConfig</c>: the outer row has the single BOOL parameter <c>Save all settings</c>.
/// </summary>
public class HumanAiConfigTask : GameTask
{
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Save all settings", ScriptParamType.Bool8)
    ];

    [ScriptParam(ScriptParamType.Bool8, "Save all settings")]
    public bool SaveAllSettings { get; set; }

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Reads exactly one Bool8, matching the single entry declared in
        // GeneratedScriptParameters.
        SaveAllSettings = reader.ReadBool8();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        // Names are compared with case-sensitive ordinal equality; any other name goes to the base
        // task.
        if (name == "Save all settings") { value = SaveAllSettings; return true; }
        return base.TryGetScriptValue(name, out value);
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        if (name != "Save all settings") return base.TrySetScriptValue(name, value);
        // For this name, a value that is not a bool is rejected and leaves SaveAllSettings
        // unchanged instead of falling through to the base.
        if (value is not bool flag) return false;
        SaveAllSettings = flag;
        return true;
    }
}
