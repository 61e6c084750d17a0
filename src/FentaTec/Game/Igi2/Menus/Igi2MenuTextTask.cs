using System.Collections.Generic;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
 using FentaTec.Game.Menus;
using FentaTec.Scripting.Expressions;
 
 namespace FentaTec.Game.Igi2.Menus;
 
 /// <summary>
 /// `MenuText` (<c>MenuTextTask</c>): a themed menu line identified by its
 /// in-file <c>TStrTask</c> id. Each instance runs its own <c>TStrTask</c>
 /// sub-level; the menu walker activates the page, then pulls text and enabled
 /// state on demand so a page can reference later text ids. The shared single
 /// renderer is <see cref="T:FentaTec.Game.Menus.MenuText"/>.
 /// </summary>
 public sealed class Igi2MenuTextTask : MenuTextTask, IIgi2MenuData
 {
    public const string TypeName = "MenuText";

    // nID is IGI1's unused 7173 value (owner `CGTTStrTask`); on a top-level
    // MenuText version 8 keeps Matcher, Yfactor, Default and the sys_* fields
    // instead (`CGTMenuTextTask`).
    private int _id;
    /// <summary>
    /// Alignment mode for this entry (<c>MenuTextTask::onReadData</c>):
    /// 0 = inline (wraps pixel offsets), 1 = line terminator (wraps Y alone),
    /// 2 = no X adjustment, then newline (offsets lost after this one).
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "AlignmentMode")]
    public int AlignmentMode { get; set; } = 1;

    /// <summary>
    /// Enabled-state expression; a menu entry is enabled when its value is
    /// nonzero (<c>MenuTextTask::isEnabled</c>).
    /// </summary>
    [ScriptParam(ScriptParamType.LevelExpression, "isEnabled Expression")]
    public string EnabledExpression { get; set; } = string.Empty;

    /// <summary>Visibility expression (<c>MenuTextTask::isVisible</c>).</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "isVisible Expression")]
    public string VisibleExpression { get; set; } = string.Empty;

    /// <summary>Whether a disabled item is drawn dimmed.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Is Item Dimmed When Disabled")]
    public bool IsDimmedWhenDisabled { get; set; }

    /// <summary>
    /// Run-and-pull collect expression; the value is the text id to show
    /// (<c>MenuTextTask::collecTextFromExpression</c>).
    /// </summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Collect text Expression")]
    public string CollectTextExpression { get; set; } = string.Empty;

    /// <summary>
    /// Text id read from the file's <c>TStrTask</c>; the menu walker displays
    /// the text slot at this id.
    /// </summary>
    public int TextId => _id;

    /// <summary>Match <c>MenuTextTask::isEnabled</c> (run-and-pull).</summary>
    public bool IsEnabled(Igi2LevelRun level)
    {
        // Not cached: the enabled expression is compiled and run fresh on every query.
        LevelExpression? expression = null;
        // If the expression cannot run, the line counts as enabled; otherwise any nonzero result
        // enables it.
        return !Igi2MenuData.TryRun(
            level, ref expression, EnabledExpression, this, out double value) || value != 0;
    }

    public bool IsVisible(Igi2LevelRun level)
    {
        LevelExpression? expression = null;
        // Same rule as IsEnabled: a failed or absent expression leaves the line visible.
        return !Igi2MenuData.TryRun(
            level, ref expression, VisibleExpression, this, out double value) || value != 0;
    }

    /// <summary>
    /// A disabled line does not respond (<c>MenuTextTask::isEnabled</c>,
    /// consulted before <c>onClick</c>): the optional <c>OnClick</c> script
    /// runs only while enabled.
    /// </summary>
    public bool Click(Igi2LevelRun level)
    {
        // Returns false for a disabled line so the caller can tell the click was ignored; true
        // means enabled, whether or not OnClick ran.
        if (!IsEnabled(level))
        {
            return false;
        }

        LevelExpression? expression = null;
        _ = Igi2MenuData.TryRun(level, ref expression, OnClickScript, this, out _);
        return true;
    }

    public void InitData(Igi2LevelRun level)
    {
        Igi2MenuData.InitChildren(this, level);
    }

    public void ChangeData(Igi2LevelRun level)
    {
        Igi2MenuData.ChangeChildren(this, level);
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // nID is only reachable through the variable bank; BindScriptParameters never reads it, so
        // TextId stays 0 until a script writes nID.
        variables.BindInt(this, field: "nID",
            getter: () => _id,
            setter: value => _id = value);
    }

    /// <summary>Params after `Is Top Level Task?` (SCHEMA.md).</summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Parameters after `Is Top Level Task?` (SCHEMA.md). `nID` stays unread:
    /// v8 binaries keep their IGI1 7173 value there, while top-level v8 pages
    /// keep their other additions unread (`param_last` covers the span).
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // AlignmentMode defaults to 1 but is overwritten by this first read.
        AlignmentMode = reader.ReadInt32();                     // AlignmentMode
        EnabledExpression = reader.ReadString();                // isEnabled Expression
        VisibleExpression = reader.ReadString();                // isVisible Expression
        IsDimmedWhenDisabled = reader.ReadBool8();              // Is Item Dimmed When Disabled
        CollectTextExpression = reader.ReadString();            // Collect text Expression
    }
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "AlignmentMode":
                value = AlignmentMode;
                return true;
            case "isEnabled Expression":
                value = EnabledExpression;
                return true;
            case "isVisible Expression":
                value = VisibleExpression;
                return true;
            case "Is Item Dimmed When Disabled":
                value = IsDimmedWhenDisabled;
                return true;
            case "Collect text Expression":
                value = CollectTextExpression;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "AlignmentMode":
                if (value is int alignmentModeV)
                {
                    AlignmentMode = alignmentModeV;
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
            case "isVisible Expression":
                if (value is string isVisibleExpressionV)
                {
                    VisibleExpression = isVisibleExpressionV;
                    return true;
                }
                return false;
            case "Is Item Dimmed When Disabled":
                if (value is bool isItemDimmedWhenDisabledV)
                {
                    IsDimmedWhenDisabled = isItemDimmedWhenDisabledV;
                    return true;
                }
                return false;
            case "Collect text Expression":
                if (value is string collectTextExpressionV)
                {
                    CollectTextExpression = collectTextExpressionV;
                    return true;
                }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("AlignmentMode", ScriptParamType.Int32),
        new("isEnabled Expression", ScriptParamType.LevelExpression),
        new("isVisible Expression", ScriptParamType.LevelExpression),
        new("Is Item Dimmed When Disabled", ScriptParamType.Bool8),
        new("Collect text Expression", ScriptParamType.LevelExpression),
    ];

 }
