/*
 * Holds the typed script arguments of a text item that also carries enable and visibility
 * expression strings, and exposes them by name. GeneratedScriptParameters declares seven
 * arguments, and BindScriptParameters reads them in that same order. TryGetScriptValue and
 * TrySetScriptValue use the same seven names and pass any other name to MenuWindowTask. The item
 * counts as interactive only while its click script is non-empty.
 */
namespace FentaTec.Game.Menus;

using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Tasks;
using System;
using System.Collections.Generic;

/// <summary>
/// A text item whose enable and visibility are driven by expressions tested
/// against the <see cref="FentaTec.Engine.Tasks.ScriptVarRegistry"/>.
/// </summary>
public class MenuTextConditionalTask : MenuWindowTask
{
    /// <summary>
    /// The order here must match the read order in BindScriptParameters, and each name must match a
    /// case label in TryGetScriptValue and TrySetScriptValue; otherwise a value is bound to the
    /// wrong property or cannot be looked up by name.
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
                "isEnabled Expression",
                ScriptParamType.VarString),
            new TaskParameter(
                "isVisible Expression",
                ScriptParamType.VarString),
            new TaskParameter(
                "On Click Script",
                ScriptParamType.VarString),
            new TaskParameter(
                "Click Sound Resource",
                ScriptParamType.VarString),
        ];

    /// <summary>The localised string this text draws when enabled.</summary>
    [ScriptParam(ScriptParamType.VarString, "Text Resource")]
    public string TextResource { get; set; } = string.Empty;

    /// <summary>The font script the text is drawn in.</summary>
    [ScriptParam(ScriptParamType.VarString, "Font Resource")]
    public string FontResource { get; set; } = string.Empty;

    /// <summary>The authored colour-table index used when enabled.</summary>
    [ScriptParam(ScriptParamType.Int32, "ColourIndex")]
    public int ColourIndex { get; set; }

    /// <summary>The script's enable expression.</summary>
    [ScriptParam(ScriptParamType.VarString, "isEnabled Expression")]
    public string IsEnabledExpression { get; set; } = string.Empty;

    /// <summary>The script's visibility expression.</summary>
    [ScriptParam(ScriptParamType.VarString, "isVisible Expression")]
    public string IsVisibleExpression { get; set; } = string.Empty;

    /// <summary>The eventlist that runs when the text is clicked.</summary>
    [ScriptParam(ScriptParamType.VarString, "On Click Script")]
    public string OnClickScript { get; set; } = string.Empty;

    /// <summary>The script's <c>Click Sound Resource</c>.</summary>
    [ScriptParam(ScriptParamType.VarString, "Click Sound Resource")]
    public string ClickSoundResource { get; set; } = string.Empty;

    /// <summary>Initialises a new instance of the <see cref="MenuTextConditionalTask"/> class.</summary>
    public MenuTextConditionalTask()
    {
    }

    /// <summary>Gets the ordered typed-argument list for a conditional text item.</summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters
        => GeneratedScriptParameters;

    /// <summary>Binds typed conditional-text arguments in their declared order.</summary>
    protected override void BindScriptParameters(
        ScriptArgumentReader reader)
    {
        // A null reader throws before any property is touched, so the item keeps its earlier
        // values.
        ArgumentNullException.ThrowIfNull(reader);
        // Reads are positional: the payload holds two strings, one Int32, then four strings.
        // Moving a line shifts every later value into the wrong property.
        this.TextResource = reader.ReadString();
        this.FontResource = reader.ReadString();
        // The only integer argument is the third. Reading it as a string here would misalign every
        // argument after it.
        this.ColourIndex = reader.ReadInt32();
        this.IsEnabledExpression = reader.ReadString();
        this.IsVisibleExpression = reader.ReadString();
        this.OnClickScript = reader.ReadString();
        this.ClickSoundResource = reader.ReadString();
    }

    /// <summary>
    /// Resolves one conditional text script value.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        // The switch compares strings ordinally, so the names are case-sensitive. For example,
        // "colourindex" misses the "ColourIndex" case and falls through to the base lookup.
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
            case "isEnabled Expression":
                value = this.IsEnabledExpression;
                return true;
            case "isVisible Expression":
                value = this.IsVisibleExpression;
                return true;
            case "On Click Script":
                value = this.OnClickScript;
                return true;
            case "Click Sound Resource":
                value = this.ClickSoundResource;
                return true;
            default:
                // Names not declared by this item, such as inherited window values, are resolved
                // by MenuWindowTask. Its result and out value are returned unchanged.
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>Assigns one conditional text script value.</summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        // Each case assigns only when the boxed value has the declared type, and returns false
        // otherwise, leaving the property as it was. A null value fails every `is` test, so null
        // never clears a property.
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
                // Only a boxed int matches. A long, or a string such as "5", returns false.
                if (value is int colour)
                {
                    this.ColourIndex = colour;
                    return true;
                }

                return false;
            case "isEnabled Expression":
                if (value is string enabled)
                {
                    this.IsEnabledExpression = enabled;
                    return true;
                }

                return false;
            case "isVisible Expression":
                if (value is string visible)
                {
                    this.IsVisibleExpression = visible;
                    return true;
                }

                return false;
            case "On Click Script":
                // Setting a non-empty click script here makes IsInteractive true. An empty string
                // makes it false again.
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
                // Unknown names go to the base setter, so inherited window values can still be
                // assigned through this item.
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// Gets a value indicating whether a released press runs the script.
    /// </summary>
    public override bool IsInteractive => this.OnClickScript.Length > 0;
}
