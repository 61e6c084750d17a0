/*
 * A fullscreen menu page task that reads seven ordered parameters from a script argument reader,
 * exposes them by name through typed get and set switches, and binds `nUserData` into the script
 * variable registry. InitData and ChangeData each run the page's own script through
 * Igi2MenuData.TryRun with a cached expression field, then pass the same call on to the children.
 * PressEscape runs the escape script without a cache. TypeName and GeneratedScriptParameters let
 * callers look up the task and its parameter layout by name.
 */
using System.Collections.Generic;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
 using FentaTec.Game.Menus;
using FentaTec.Scripting.Expressions;
 
 namespace FentaTec.Game.Igi2.Menus;
 
 /// <summary>
 /// Level-header task `MenuScreen` (<c>MenuScreenTask</c>): a fullscreen menu
 /// page with a background picture and an optional centred title logo. Each
 /// page is itself a level running its own task graph (MENU.OBD:
 /// `MenuScreen.onInit`, then `MenuWindow.onInit`…); IGI 2 runs player-mission
 /// menus through that same composer-selected <c>Ui/Inmission.OBD</c> as one
 /// level run while pausing the live mission simulation underneath.
 /// </summary>
 public sealed class Igi2MenuScreenTask : MenuScreenTask, IIgi2MenuData
 {
    public const string TypeName = "MenuScreen";

    /// <summary>Logo picture centre x (pixels).</summary>
    [ScriptParam(ScriptParamType.Int32, "Center Logo X")]
    public int LogoCentreX { get; set; }

    /// <summary>Logo picture centre y (pixels).</summary>
    [ScriptParam(ScriptParamType.Int32, "Center Logo Y")]
    public int LogoCentreY { get; set; }

    /// <summary>Whether to right justify the text.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Right Justify?")]
    public bool RightJustify { get; set; }

    /// <summary>
    /// Passed by ref into TryRun on every InitData call, so whatever TryRun stores here persists
    /// for the next call; _onChange plays the same role for ChangeData.
    /// </summary>
    private LevelExpression? _onInit;
    private LevelExpression? _onChange;

    /// <summary>
    /// The page script runs before InitChildren, so children initialise only after anything the
    /// page script has changed.
    /// </summary>
    public void InitData(Igi2LevelRun level)
    {
        // The result is discarded, so the children are initialised even when the page script fails
        // or is empty.
        Igi2MenuData.TryRun(level, ref _onInit, OnInitData, this, out _);
        Igi2MenuData.InitChildren(this, level);
    }

    public void ChangeData(Igi2LevelRun level)
    {
        Igi2MenuData.TryRun(level, ref _onChange, OnChangeData, this, out _);
        Igi2MenuData.ChangeChildren(this, level);
    }

    /// <summary>
    /// Handle the Escape key: runs the page's escape-handling script
    /// (<c>OnPressEscape</c>) as a fresh expression each time.
    /// </summary>
    public void PressEscape(Igi2LevelRun level)
    {
        // This local is dropped on return, so a changed OnPressEscape string takes effect on the
        // very next press with nothing stale left behind.
        LevelExpression? escape = null;
        _ = Igi2MenuData.TryRun(level, ref escape, OnPressEscape, this, out _);
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // Both directions go through the UserData property, so a script write is visible to C#
        // readers at once, and the reverse is also true.
        variables.BindInt(this, field: "nUserData",
            getter: () => UserData,
            setter: value => UserData = value);
    }

    /// <summary>Ordered params after the shared Escape-handling pair (SCHEMA.md).</summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>Params after the shared Escape-handling pair (SCHEMA.md).</summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // The reads are positional and must follow GeneratedScriptParameters exactly. For example,
        // a Bool8 sits between two Int32 reads at Use Frame, so swapping any two lines would
        // misread every value after it.
        ArgumentNullException.ThrowIfNull(reader);
        LogoPicture = reader.ReadString();       // Logo
        LogoCentreX = reader.ReadInt32();        // Center Logo X
        LogoCentreY = reader.ReadInt32();        // Center Logo Y
        UseFrame = reader.ReadBool8();           // Use Frame?
        TicksToTimeout = reader.ReadInt32();     // Ticks to Timeout
        TimeoutScreen = reader.ReadInt32();      // Timeout Screen
        RightJustify = reader.ReadBool8();       // Right Justify?
    }
    /// <summary>
    /// The names match the GeneratedScriptParameters entries. Any other name goes to the base
    /// class, which decides both the value and the result.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Logo":
                value = LogoPicture;
                return true;
            case "Center Logo X":
                value = LogoCentreX;
                return true;
            case "Center Logo Y":
                value = LogoCentreY;
                return true;
            case "Use Frame?":
                value = UseFrame;
                return true;
            case "Ticks to Timeout":
                value = TicksToTimeout;
                return true;
            case "Timeout Screen":
                value = TimeoutScreen;
                return true;
            case "Right Justify?":
                value = RightJustify;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }
    /// <summary>
    /// Each case needs the exact boxed type: a boxed long 5 for "Center Logo X" fails `is int`,
    /// returns false and leaves LogoCentreX unchanged.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Logo":
                if (value is string logoV)
                {
                    LogoPicture = logoV;
                    return true;
                }
                return false;
            case "Center Logo X":
                if (value is int centerLogoXV)
                {
                    LogoCentreX = centerLogoXV;
                    return true;
                }
                return false;
            case "Center Logo Y":
                if (value is int centerLogoYV)
                {
                    LogoCentreY = centerLogoYV;
                    return true;
                }
                return false;
            case "Use Frame?":
                if (value is bool useFrameV)
                {
                    UseFrame = useFrameV;
                    return true;
                }
                return false;
            case "Ticks to Timeout":
                if (value is int ticksToTimeoutV)
                {
                    TicksToTimeout = ticksToTimeoutV;
                    return true;
                }
                return false;
            case "Timeout Screen":
                if (value is int timeoutScreenV)
                {
                    TimeoutScreen = timeoutScreenV;
                    return true;
                }
                return false;
            case "Right Justify?":
                if (value is bool rightJustifyV)
                {
                    RightJustify = rightJustifyV;
                    return true;
                }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
    /// <summary>
    /// These initialisers hold until BindScriptParameters or TrySetScriptValue replaces them: an
    /// empty logo, a frame on, and -1 for both timeout fields.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Logo")]
    public string LogoPicture { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.Bool8, "Use Frame?")]
    public bool UseFrame { get; set; } = true;
    [ScriptParam(ScriptParamType.Int32, "Ticks to Timeout")]
    public int TicksToTimeout { get; set; } = -1;
    [ScriptParam(ScriptParamType.Int32, "Timeout Screen")]
    public int TimeoutScreen { get; set; } = -1;

    /// <summary>
    /// The order must match the reads in BindScriptParameters, and each name must match a switch
    /// case in both Try methods. A new parameter therefore needs an entry here, a read, and a case
    /// in each switch.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Logo", ScriptParamType.VarString),
        new("Center Logo X", ScriptParamType.Int32),
        new("Center Logo Y", ScriptParamType.Int32),
        new("Use Frame?", ScriptParamType.Bool8),
        new("Ticks to Timeout", ScriptParamType.Int32),
        new("Timeout Screen", ScriptParamType.Int32),
        new("Right Justify?", ScriptParamType.Bool8),
    ];

}
