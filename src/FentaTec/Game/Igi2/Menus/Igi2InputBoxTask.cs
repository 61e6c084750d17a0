using System.Collections.Generic;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
 using FentaTec.Game.Menus;
using FentaTec.Scripting.Expressions;
 
 namespace FentaTec.Game.Igi2.Menus;
 
 /// <summary>
 /// `InputBox` (<c>InputBoxTask</c>): a line-edited text field such as an IP
 /// address or key binding. Text is exposed through the variable bank as
 /// <c>zData</c>, truncated to `nStringLength + 1` bytes with `\0` terminator
 /// (<c>InputBoxTask::setVar</c>).
 /// </summary>
 public sealed class Igi2InputBoxTask : InputBoxTask, IIgi2MenuData
 {
    public const string TypeName = "InputBox";

    private LevelExpression? _getData;
    private LevelExpression? _setData;

    // Version 8 appended one byte: `numeric input`.
    [ScriptParam(ScriptParamType.Bool8, "Numeric Input")]
    public bool NumericInput { get; set; }

    /// <summary>The owning in-game menu; the host walk harvests collected text from it.</summary>
    public Igi2InGameMenu? Menu { get; set; }

    /// <summary>
    /// `InputBoxTask::setVar` truncates to `nStringLength + 1` bytes, so a
    /// nonzero declared limit also truncates the collected field.
    /// </summary>
    public void SetText(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // A limit of 0 or less means no truncation; e.g. limit 4 turns "abcdef" into "abcd".
        Data = value.Length > StringLength && StringLength > 0
            ? value[..StringLength]
            : value;
    }

    public void InitData(Igi2LevelRun level)
    {
        // Get Data runs only inside the menu's collect pass; with no Menu it never runs.
        Menu?.Collect(this, () =>
        {
            // Copied through a local because a lambda cannot capture a ref to the field; the
            // compiled expression is stored back for reuse.
            LevelExpression? getData = _getData;
            _ = Igi2MenuData.TryRun(level, ref getData, GetDataScript, this, out _);
            _getData = getData;
        });
        Igi2MenuData.InitChildren(this, level);
    }

    /// <summary>
    /// Applies `SetDataScript` (<c>InputBoxTask::OnChangeData</c>): the called
    /// export takes no arguments and reads the registered input value.
    /// </summary>
    public void ChangeData(Igi2LevelRun level)
    {
        // Same copy-in, copy-out as InitData, to keep the cached expression.
        LevelExpression? setData = _setData;
        _ = Igi2MenuData.TryRun(level, ref setData, SetDataScript, this, out _);
        _setData = setData;
        Igi2MenuData.ChangeChildren(this, level);
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // Version 8 truncates setVar at StringLength + 1 writable bytes;
        // Set Data reads this global text during kick-off and may clear it.
        variables.BindText(this, field: "zData",
            getter: () => Data,
            setter: SetText,
            capacity: Math.Max(StringLength, 1) + 1);
    }

    /// <summary>Param after the shared Escape-handling pair (SCHEMA.md).</summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>Param after `Is Top Level Task?` (SCHEMA.md).</summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        NumericInput = reader.ReadBool8();    // Numeric Input
    }
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Numeric Input":
                value = NumericInput;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Numeric Input":
                if (value is bool numericInputV)
                {
                    NumericInput = numericInputV;
                    return true;
                }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Numeric Input", ScriptParamType.Bool8),
    ];
}
