using System.Collections.Generic;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
 using FentaTec.Game.Menus;
using FentaTec.Scripting.Expressions;
 
 namespace FentaTec.Game.Igi2.Menus;
 
 /// <summary>
 /// `SlideBar` (<c>SlideBarTask</c>): a dragged level value such as music or
 /// sound volume. Its value is a fraction 0.0..1.0 while `Options` names how
 /// many discrete steps it spans (<c>CGTPureC::setVar</c>).
 /// </summary>
 public sealed class Igi2SlideBarTask : SlideBarTask, IIgi2MenuData
 {
    public const string TypeName = "SlideBar";

    private LevelExpression? _getData;
    private LevelExpression? _setData;
    private LevelExpression? _modifyData;
    private LevelExpression? _numOptions;
    private int _intValue;
    private int _options;

    /// <summary>
    /// Item enabled expression; while zero the owner <c>ScreenGO</c> skips
    /// the item without running any of its scripts (<c>ScreenGO::Manage</c>).
    /// </summary>
    [ScriptParam(ScriptParamType.LevelExpression, "isEnabled Expression")]
    public string EnabledExpression { get; set; } = string.Empty;

    /// <summary>
    /// Number of discrete steps, taken from the `SetNumOptions` expression;
    /// zero for a continuous slider.
    /// </summary>
    public int Options => _options;

    /// <summary>
    /// Scroll the slider: clamps the value to 0..1, derives the step index
    /// and runs `Modify Data`.
    /// </summary>
    public void Modify(Igi2LevelRun level, double value)
    {
        // Out-of-range input is clamped, e.g. 1.3 becomes 1.0.
        Value = Math.Clamp(value, 0.0, 1.0);
        // Step index from the fraction; e.g. with 4 options, 0.6 gives 2, and 1.0 would give 4 but
        // is capped to 3.
        _intValue = _options > 0
            ? Math.Min((int)(Value * _options), _options - 1)
            : 0;
        _ = Igi2MenuData.TryRun(
            level, ref _modifyData, ModifyDataScript, this, out _);
    }

    public void InitData(Igi2LevelRun level)
    {
        // Step count must be known before GetData, since its result is interpreted as a step index
        // only when options are nonzero.
        if (Igi2MenuData.TryRun(level, ref _numOptions, SetNumOptions, this, out double options))
        {
            _options = (int)LevelExpression.Truncate(options);
        }

        if (Igi2MenuData.TryRun(level, ref _getData, GetDataScript, this, out double result))
        {
            if (_options != 0)
            {
                // SetupWithOptions: divide the stored step count by the
                // noted option count, centring the fraction on its step.
                _intValue = (int)LevelExpression.Truncate(result);
                // Centres the fraction in its step: step 2 of 4 gives (2 + 0.5) / 4 = 0.625, which
                // Modify maps back to step 2.
                Value = (_intValue + 0.5) / _options;
            }
            else
            {
                // With no options the script result is taken directly as the fraction, without
                // clamping.
                Value = result;
            }
        }

        Igi2MenuData.InitChildren(this, level);
    }

    /// <summary>Re-applies <c>SetDataScript</c>.</summary>
    public void ChangeData(Igi2LevelRun level)
    {
        _ = Igi2MenuData.TryRun(
            level, ref _setData, SetDataScript, this, out _);
        Igi2MenuData.ChangeChildren(this, level);
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // vValue is the fraction and nValue the step index; script writes to either do not update
        // the other.
        variables.BindReal(this, field: "vValue",
            getter: () => Value,
            setter: value => Value = value);
        variables.BindInt(this, field: "nValue",
            getter: () => _intValue,
            setter: value => _intValue = value);
    }

    /// <summary>Param after the shared Escape-handling pair (SCHEMA.md).</summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>Param after `Overlay Box Name` (SCHEMA.md).</summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        EnabledExpression = reader.ReadString(); // isEnabled Expression
    }

    /// <summary>
    /// IGI 2 uses one enabled expression field for each relocated slider
    /// instead of IGI 1's fixed X/Y fields.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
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
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("isEnabled Expression", ScriptParamType.LevelExpression),
    ];
}
