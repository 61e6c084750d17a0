using System.Collections.Generic;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
 using FentaTec.Game.Menus;
using FentaTec.Scripting.Expressions;
 
 namespace FentaTec.Game.Igi2.Menus;
 
 /// <summary>
 /// `ToggleBox` (<c>ToggleBoxTask</c>): an on/off option such as toggling
 /// <c>jump_hints</c>. IGI 2 runs an extra `Modify Data` expression after the
 /// flip <c>ToggleBoxTask::OnMouseDown</c> commands.
 /// </summary>
 public sealed class Igi2ToggleBoxTask : ToggleBoxTask, IIgi2MenuData
 {
    public const string TypeName = "ToggleBox";

    private LevelExpression? _getData;
    private LevelExpression? _setData;
    private LevelExpression? _modifyData;

    /// <summary>Flip the box and run `Modify Data` (<c>ToggleBoxTask::OnMouseDown</c>).</summary>
    public void Toggle(Igi2LevelRun level)
    {
        // The flip happens before Modify Data so the script sees the new state through isOn.
        IsOn = !IsOn;
        _ = Igi2MenuData.TryRun(
            level, ref _modifyData, ModifyDataScript, this, out _);
    }

    public void InitData(Igi2LevelRun level)
    {
        if (Igi2MenuData.TryRun(level, ref _getData, GetDataScript, this, out double value))
        {
            // Any nonzero script result means on.
            IsOn = value != 0;
        }

        Igi2MenuData.InitChildren(this, level);
    }

    /// <summary>Re-applies `Set Data`.</summary>
    public void ChangeData(Igi2LevelRun level)
    {
        _ = Igi2MenuData.TryRun(
            level, ref _setData, SetDataScript, this, out _);
        Igi2MenuData.ChangeChildren(this, level);
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // Scripts see isOn as 1 or 0; any nonzero write turns it on.
        variables.BindInt(this, field: "isOn",
            getter: () => IsOn ? 1 : 0,
            setter: value => IsOn = value != 0);
    }

    /// <summary>Param after the shared Escape-handling pair (SCHEMA.md).</summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Params after `Overlay Box Name` (SCHEMA.md): `Modify Data Script`
    /// first, then `isEnabled Expression`.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Read order matters: Modify Data Script precedes isEnabled Expression in the data.
        ModifyDataScript = reader.ReadString();   // Modify Data Script
        EnabledExpression = reader.ReadString();  // isEnabled Expression
    }
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Modify Data Script":
                value = ModifyDataScript;
                return true;
            case "isEnabled Expression":
                value = EnabledExpression;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Modify Data Script":
                if (value is string modifyDataScriptV)
                {
                    ModifyDataScript = modifyDataScriptV;
                    return true;
                }
                return false;
            case "isEnabled Expression":
                if (value is string isEnabledExpressionV)
                {
                    EnabledExpression = isEnabledExpressionV;
                    return true;
                }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
    [ScriptParam(ScriptParamType.LevelExpression, "Modify Data Script")]
    public string ModifyDataScript { get; set; } = string.Empty;
    /// <summary>Per-item enabled expression read by owner
    /// <c>ScreenGO::Manage</c>'s single isEnabled site: a zero value makes
    /// the manage walk skip the item without running any of its scripts.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "isEnabled Expression")]
    public string EnabledExpression { get; set; } = string.Empty;

    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Modify Data Script", ScriptParamType.LevelExpression),
        new("isEnabled Expression", ScriptParamType.LevelExpression),
    ];

 }
