namespace FentaTec.Game.Menus;

using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Tasks;
using System;
using System.Collections.Generic;

/// <summary>
/// A full menu screen – the root <c>CMenuScreenTask</c> of a script-built
/// screen tree: a backdrop picture drawn across <c>Frame x0/y0/x1/y1</c>, a
/// few event-script strings, and, as children, every window in the screen.
/// </summary>
public class MenuScreenTask : MenuWindowTask
{
    /// <summary>
    /// The order here must match the read order in BindScriptParameters; a name here must also
    /// match the switch labels in TryGetScriptValue and TrySetScriptValue, or a script value goes
    /// to the wrong property or falls through to the base.
    /// </summary>
    private static readonly TaskParameter[]
        GeneratedScriptParameters =
        [
            new TaskParameter(
                "Background",
                ScriptParamType.VarString),
            new TaskParameter(
                "Frame x0",
                ScriptParamType.Int32),
            new TaskParameter(
                "Frame y0",
                ScriptParamType.Int32),
            new TaskParameter(
                "Frame x1",
                ScriptParamType.Int32),
            new TaskParameter(
                "Frame y1",
                ScriptParamType.Int32),
            new TaskParameter(
                "On Press Escape",
                ScriptParamType.VarString),
            new TaskParameter(
                "On Init Data",
                ScriptParamType.VarString),
            new TaskParameter(
                "On Change Data",
                ScriptParamType.VarString),
        ];

    /// <summary>The frame picture the screen logo loads.</summary>
    public const string LogoResource = "logo.pic";

    /// <summary>
    /// The United States build's frame picture.
    /// </summary>
    public const string UnitedStatesLogoResource = "logo_us.pic";

    /// <summary>The US logo's extra horizontal shift, in pixels.</summary>
    public const int UnitedStatesLogoOffsetX = 12;

    /// <summary>The logo's vertical position, in pixels.</summary>
    public const int LogoY = 20;

    /// <summary>
    /// The script's <c>Background</c> resource: a full-screen picture drawn
    /// before the children, or an empty string for no backdrop.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Background")]
    public string Background { get; set; } = string.Empty;

    /// <summary>The script's frame rectangle – left edge.</summary>
    [ScriptParam(ScriptParamType.Int32, "Frame x0")]
    public int FrameX0 { get; set; }

    /// <summary>The script's frame rectangle – top edge.</summary>
    [ScriptParam(ScriptParamType.Int32, "Frame y0")]
    public int FrameY0 { get; set; }

    /// <summary>The script's frame rectangle – right edge.</summary>
    [ScriptParam(ScriptParamType.Int32, "Frame x1")]
    public int FrameX1 { get; set; }

    /// <summary>The script's frame rectangle – bottom edge.</summary>
    [ScriptParam(ScriptParamType.Int32, "Frame y1")]
    public int FrameY1 { get; set; }

    /// <summary>The script's <c>On Press Escape</c> handler source.</summary>
    [ScriptParam(ScriptParamType.VarString, "On Press Escape")]
    public string OnPressEscape { get; set; } = string.Empty;

    /// <summary>The script's <c>On Init Data</c> handler source.</summary>
    [ScriptParam(ScriptParamType.VarString, "On Init Data")]
    public string OnInitData { get; set; } = string.Empty;

    /// <summary>The script's <c>On Change Data</c> handler source.</summary>
    [ScriptParam(ScriptParamType.VarString, "On Change Data")]
    public string OnChangeData { get; set; } = string.Empty;

    /// <summary>
    /// The screen's <c>nUserData</c> scratch register, exported to scripts.
    /// </summary>
    public int UserData { get; set; }

    /// <summary>
    /// Binds the screen variables its own get/set functions back, as
    /// <c>CMenuScreenTask::ExportVars</c> does – on top of the window
    /// variables it inherits.
    /// </summary>
    /// <param name="variables">The registry to bind into.</param>
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        // The base binds the inherited window variables first, so a script sees both the window
        // set and nUserData on a screen.
        base.OnExportVars(variables);

        // nUserData is read-write, so any script may overwrite it; the screen only holds the value
        // and never reads it itself.
        variables.BindInt(
            this,
            "nUserData",
            () => this.UserData,
            value => this.UserData = value);
    }

    /// <summary>The centred X a logo texture of <paramref name="logoWidth"/> gets.</summary>
    public static int GetLogoX(int logoWidth, bool unitedStates)
    {
        // `fX = (int)(320 - fWidth * 0.5); if (US) fX += 12;`
        return (int)(320 - (logoWidth * 0.5)) + (unitedStates ? UnitedStatesLogoOffsetX : 0);
    }

    /// <summary>Initialises a new instance of the <see cref="MenuScreenTask"/> class.</summary>
    public MenuScreenTask()
    {
    }

    /// <summary>Gets the ordered typed-argument list for a <c>CMenuScreenTask</c>.</summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters
        => GeneratedScriptParameters;

    /// <summary>Binds typed screen arguments in their declared order.</summary>
    /// <param name="reader">The decoded script-argument reader.</param>
    protected override void BindScriptParameters(
        ScriptArgumentReader reader)
    {
        // Each read moves the reader forward, so the eight reads must stay in the exact order of
        // the script's argument list: Background, the four frame edges, then the three handlers.
        ArgumentNullException.ThrowIfNull(reader);
        this.Background = reader.ReadString();
        // The frame edges are read as raw integers; nothing here checks that x0 is at most x1 or
        // y0 is at most y1.
        this.FrameX0 = reader.ReadInt32();
        this.FrameY0 = reader.ReadInt32();
        this.FrameX1 = reader.ReadInt32();
        this.FrameY1 = reader.ReadInt32();
        this.OnPressEscape = reader.ReadString();
        this.OnInitData = reader.ReadString();
        this.OnChangeData = reader.ReadString();
    }

    /// <summary>
    /// Resolves one typed screen script value.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        // The names are matched exactly and case-sensitively; any other name is passed to the
        // base, which may still resolve window values.
        switch (name)
        {
            case "Background":
                value = this.Background;
                return true;
            case "Frame x0":
                value = this.FrameX0;
                return true;
            case "Frame y0":
                value = this.FrameY0;
                return true;
            case "Frame x1":
                value = this.FrameX1;
                return true;
            case "Frame y1":
                value = this.FrameY1;
                return true;
            case "On Press Escape":
                value = this.OnPressEscape;
                return true;
            case "On Init Data":
                value = this.OnInitData;
                return true;
            case "On Change Data":
                value = this.OnChangeData;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>Assigns one typed screen script value.</summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        // A value of the wrong type returns false and leaves the property unchanged, so an int
        // passed for Background or a string passed for a frame edge is refused rather than
        // converted.
        switch (name)
        {
            case "Background":
                // A null value fails the pattern test, so Background can never become null through
                // this path.
                if (value is string background)
                {
                    this.Background = background;
                    return true;
                }

                return false;
            // A boxed long or short is not an int here and is refused.
            case "Frame x0":
                if (value is int frameX0)
                {
                    this.FrameX0 = frameX0;
                    return true;
                }

                return false;
            case "Frame y0":
                if (value is int frameY0)
                {
                    this.FrameY0 = frameY0;
                    return true;
                }

                return false;
            case "Frame x1":
                if (value is int frameX1)
                {
                    this.FrameX1 = frameX1;
                    return true;
                }

                return false;
            case "Frame y1":
                if (value is int frameY1)
                {
                    this.FrameY1 = frameY1;
                    return true;
                }

                return false;
            case "On Press Escape":
                if (value is string onPressEscape)
                {
                    this.OnPressEscape = onPressEscape;
                    return true;
                }

                return false;
            case "On Init Data":
                if (value is string onInitData)
                {
                    this.OnInitData = onInitData;
                    return true;
                }

                return false;
            case "On Change Data":
                if (value is string onChangeData)
                {
                    this.OnChangeData = onChangeData;
                    return true;
                }

                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
