/*
 * Holds one boolean script setting for a human AI configuration task. BindScriptParameters fills
 * it from a positional argument reader, and TryGetScriptValue and TrySetScriptValue reach it by
 * its display name. For any other name, those two methods defer to the base class.
 */
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Ai;

public sealed class Igi2HumanAiConfigTask : Igi2Task
{
    public const string TypeName = "HumanAIConfig";
    [ScriptParam(ScriptParamType.Bool8, "Save all settings")]
    public bool SaveAllSettings { get; set; }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        SaveAllSettings = reader.ReadBool8();
    }

    private static readonly TaskParameter[] GeneratedScriptParameters = [
        new("Save all settings", ScriptParamType.Bool8),
    ];

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Save all settings":
                value = SaveAllSettings;
                return true;
        }
        return base.TryGetScriptValue(name, out value);
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Save all settings":
                // Only a boxed bool is accepted. Any other value type leaves the property
                // unchanged and returns false without consulting the base class.
                if (value is bool b0) { SaveAllSettings = b0; return true; }
                return false;
        }
        return base.TrySetScriptValue(name, value);
    }
}
