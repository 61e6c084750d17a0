namespace FentaTec.Game.Menus;

using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Tasks;
using System;
using System.Collections.Generic;

/// <summary>
/// A localised text item drawn through its own font script, with an
/// optional <c>On Click Script</c>.
/// </summary>
public class MenuTextTask : MenuWindowTask
{
    /// <summary>
    /// This list must stay in step with the order of the reads in BindScriptParameters and with the
    /// switch labels below.
    /// </summary>
    private static readonly TaskParameter[]
        GeneratedScriptParameters =
        [
            new TaskParameter(
                "Text Resource",
                ScriptParamType.VarString),
            new TaskParameter(
                "Font Resource",
                ScriptParamType.VarString),
            new TaskParameter(
                "ColourIndex",
                ScriptParamType.Int32),
            new TaskParameter(
                "On Click Script",
                ScriptParamType.VarString),
            new TaskParameter(
                "Click Sound Resource",
                ScriptParamType.VarString),
        ];

    /// <summary>
    /// The localised string the script's <c>Text Resource</c> names.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Text Resource")]
    public string TextResource { get; set; } = string.Empty;

    /// <summary>The font script the text is drawn in.</summary>
    [ScriptParam(ScriptParamType.VarString, "Font Resource")]
    public string FontResource { get; set; } = string.Empty;

    /// <summary>The authored colour-table index used when enabled.</summary>
    [ScriptParam(ScriptParamType.Int32, "ColourIndex")]
    public int ColourIndex { get; set; }

    /// <summary>The eventlist that runs when the text is clicked.</summary>
    [ScriptParam(ScriptParamType.VarString, "On Click Script")]
    public string OnClickScript { get; set; } = string.Empty;

    /// <summary>
    /// The script's <c>Click Sound Resource</c> – the sound played when the
    /// item is chosen. Empty falls back to <c>menu_sel</c>.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Click Sound Resource")]
    public string ClickSoundResource { get; set; } = string.Empty;

    /// <summary>Initialises a new instance of the <see cref="MenuTextTask"/> class.</summary>
    public MenuTextTask()
    {
        // `iXPos = 320; iYPos = 230; bCentreX = bCentreY = true;` – a text
        // item is centred on (320, 230) unless its script overrides that.
        this.LayoutX = 320;
        // Example: a script that sets only X keeps Y at 230, and the item stays centred on both
        // axes.
        this.LayoutY = 230;
        this.CentreHorizontally = true;
        this.CentreVertically = true;
    }

    /// <summary>
    /// Applies a click: either <see cref="MenuWindowTask.WasClicked"/> or a
    /// <see cref="MenuWindowTask.PendingCommand"/> of
    /// <see cref="MenuWindowCommand.Choose"/> runs the script.
    /// </summary>
    protected override void OnUpdate()
    {
        // The click is handled before the base update, so the queued command is consumed in the
        // same frame it is applied.
        this.ApplyPendingCommand();
        base.OnUpdate();
    }

    /// <summary>
    /// Runs this item's <c>On Click Script</c> when a click or a CHOOSE
    /// command has been queued.
    /// </summary>
    public void ApplyPendingCommand()
    {
        // A click or a CHOOSE command runs nothing when OnClickScript is empty, and no sound plays
        // in that case either.
        if (((this.WasClicked || this.PendingCommand
            == MenuWindowCommand.Choose)
            && this.OnClickScript.Length > 0))
        {
            // The script runs before the sound is requested, and the sound is skipped silently
            // when the item has no Manager.
            this.Run(this.OnClickScript);
            this.Manager?.PlaySound(
                this.ClickSoundResource.Length > 0
                    ? this.ClickSoundResource
                    : "menu_sel");
        }

        // This runs whether or not the script ran, so a stale CHOOSE never carries into the next
        // frame.
        this.PendingCommand = MenuWindowCommand.None;
    }

    /// <summary>Gets the ordered typed-argument list for a text item.</summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters
        => GeneratedScriptParameters;

    /// <summary>Binds typed text-item arguments in their declared order.</summary>
    protected override void BindScriptParameters(
        ScriptArgumentReader reader)
    {
        // The five reads must follow the parameter list order; a missing or extra read shifts
        // every later argument.
        ArgumentNullException.ThrowIfNull(reader);
        this.TextResource = reader.ReadString();
        this.FontResource = reader.ReadString();
        this.ColourIndex = reader.ReadInt32();
        this.OnClickScript = reader.ReadString();
        this.ClickSoundResource = reader.ReadString();
    }

    /// <summary>
    /// Resolves one typed plain-text script value.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        // Only the five text fields are answered here; layout values come from the base.
        switch (name)
        {
            case "Text Resource":
                value = this.TextResource;
                return true;
            case "Font Resource":
                value = this.FontResource;
                return true;
            case "ColourIndex":
                value = this.ColourIndex;
                return true;
            case "On Click Script":
                value = this.OnClickScript;
                return true;
            case "Click Sound Resource":
                value = this.ClickSoundResource;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>Assigns one typed plain-text script value.</summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        // A mismatched or null value returns false without changing the field.
        switch (name)
        {
            case "Text Resource":
                if (value is string text)
                {
                    this.TextResource = text;
                    return true;
                }

                return false;
            case "Font Resource":
                if (value is string font)
                {
                    this.FontResource = font;
                    return true;
                }

                return false;
            case "ColourIndex":
                if (value is int colour)
                {
                    this.ColourIndex = colour;
                    return true;
                }

                return false;
            case "On Click Script":
                if (value is string click)
                {
                    this.OnClickScript = click;
                    return true;
                }

                return false;
            case "Click Sound Resource":
                if (value is string sound)
                {
                    this.ClickSoundResource = sound;
                    return true;
                }

                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// Gets a value indicating whether a released press runs the script.
    /// </summary>
    public override bool IsInteractive => this.OnClickScript.Length > 0;
}
