using System;
using System.Collections.Generic;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Menus;

/// <summary>
/// A text-field window: editable text with a caret, a length cap and optional masking.
/// </summary>
/// <remarks>
/// Scripts read and write the text through the exported <c>zData</c> variable; the get-data
/// script runs on load, the set-data script on save, and the on-modify script when an edit
/// is accepted.
/// </remarks>
public class InputBoxTask : MenuWindowTask
{
    /// <summary>Initializes a new instance of the <see cref="InputBoxTask"/> class.</summary>
    public InputBoxTask()
    {
        // Height and the length cap start at their defaults; width comes from the Width script
        // parameter.
        LayoutHeight = DefaultHeight;
        CentreHorizontally = true;
        CentreVertically = true;
        MaxLength = DefaultMaxLength;
    }

    /// <summary>Gets or sets the backing text.</summary>
    public string Data { get; set; } = string.Empty;

    /// <summary>The field's default height.</summary>
    public const int DefaultHeight = 15;

    /// <summary>The default text-length cap.</summary>
    public const int DefaultMaxLength = 20;

    /// <summary>The mask character.</summary>
    public const char MaskCharacter = '*';

    /// <summary>The sound played when editing begins.</summary>
    public const string ActivateSound = "menu_k01";

    /// <summary>The character that text entry never accepts.</summary>
    public const char RejectedCharacter = '"';

    /// <summary>The text's fixed capacity, terminator included.</summary>
    public const int DataCapacity = 40;

    /// <summary>Gets or sets the get-data script.</summary>
    [ScriptParam(ScriptParamType.VarString, "Get Data Script")]
    public string GetDataScript { get; set; } = string.Empty;

    /// <summary>Gets or sets the set-data script.</summary>
    [ScriptParam(ScriptParamType.VarString, "Set Data Script")]
    public string SetDataScript { get; set; } = string.Empty;

    /// <summary>Gets or sets the script that runs when an edit is accepted.</summary>
    [ScriptParam(ScriptParamType.VarString, "On Modify Script")]
    public string OnModifyScript { get; set; } = string.Empty;

    /// <summary>Gets or sets the character cap; the editor allows one below it.</summary>
    public int MaxLength { get; set; }

    /// <summary>Gets or sets the string length script parameter.</summary>
    [ScriptParam(ScriptParamType.Int32, "String Length")]
    public int StringLength { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the displayed text is masked. Only the displayed
    /// characters are replaced; the stored text is unchanged.
    /// </summary>
    [ScriptParam(ScriptParamType.Bool8, "Hide Input")]
    public bool HideInput { get; set; }

    /// <summary>Gets or sets the caret position in characters.</summary>
    public int Caret { get; set; }

    /// <summary>Gets a value indicating whether a text edit is in progress.</summary>
    public bool IsEditing { get; private set; }

    /// <summary>Gets the capacity the editor allows: one below the character cap.</summary>
    public int Capacity => Math.Min(Math.Max(0, MaxLength - 1), DataCapacity - 1);

    /// <summary>Gets how the text is shown on screen: masked while HideInput is set.</summary>
    public string VisibleText => HideInput ? new string(MaskCharacter, Data.Length) : Data;

    /// <summary>
    /// Begins editing and plays the activation sound. The caret starts at the end, where the
    /// next change lands.
    /// </summary>
    public void BeginEditing()
    {
        IsEditing = true;
        Caret = Data.Length;
        Manager?.PlaySound(ActivateSound);
    }

    /// <summary>Ends editing; when accepted, runs the on-modify script.</summary>
    public void EndEditing(bool accepted)
    {
        // Cancelling leaves Data as edited; only the on-modify script is skipped, not the typed
        // changes.
        IsEditing = false;
        if (accepted)
        {
            Run(OnModifyScript);
        }
    }

    /// <summary>
    /// Places a typed character at the caret. Quotes and control characters are rejected, as
    /// is any character once the text has reached its capacity.
    /// </summary>
    /// <returns>True when the character was added.</returns>
    public bool TypeCharacter(char character)
    {
        // Once full, even a character typed mid-text is refused; nothing is overwritten or
        // truncated.
        if (character == RejectedCharacter || char.IsControl(character) || Data.Length >= Capacity)
        {
            return false;
        }

        // The caret is public and settable, so it is clamped before use rather than trusted to lie
        // within the text.
        var at = Math.Clamp(Caret, 0, Data.Length);
        Data = Data.Insert(at, character.ToString());
        Caret = at + 1;
        return true;
    }

    /// <summary>Removes the character before the caret.</summary>
    /// <returns>True when a character was removed.</returns>
    public bool Backspace()
    {
        var at = Math.Clamp(Caret, 0, Data.Length);
        if (at == 0)
        {
            return false;
        }

        Data = Data.Remove(at - 1, 1);
        Caret = at - 1;
        return true;
    }

    /// <summary>Removes the character at the caret.</summary>
    /// <returns>True when a character was removed.</returns>
    public bool Delete()
    {
        var at = Math.Clamp(Caret, 0, Data.Length);
        // At or past the end there is nothing after the caret to remove; the caret itself never
        // moves on delete.
        if (at >= Data.Length)
        {
            return false;
        }

        Data = Data.Remove(at, 1);
        return true;
    }

    /// <summary>
    /// Handles an editing key: left, right, home and end move the caret; backspace and delete
    /// remove a character; enter accepts and escape cancels the edit.
    /// </summary>
    public void Edit(MenuInputEvent input)
    {
        switch (input)
        {
            case MenuInputEvent.Left:
                // Left and Right clamp against the text, but Caret can still be set out of range
                // elsewhere, which the edit methods clamp.
                Caret = Math.Max(0, Caret - 1);
                break;
            case MenuInputEvent.Right:
                Caret = Math.Min(Data.Length, Caret + 1);
                break;
            case MenuInputEvent.Home:
                Caret = 0;
                break;
            case MenuInputEvent.End:
                Caret = Data.Length;
                break;
            case MenuInputEvent.Backspace:
                Backspace();
                break;
            case MenuInputEvent.Delete:
                Delete();
                break;
            case MenuInputEvent.Enter:
                EndEditing(accepted: true);
                break;
            case MenuInputEvent.Escape:
                EndEditing(accepted: false);
                break;
        }
    }

    /// <inheritdoc />
    protected override void OnUpdate()
    {
        // A click or a pending Choose begins an edit only when none is in progress, so clicking
        // during an edit does not reset the caret.
        if (!IsEditing && (WasClicked || PendingCommand == MenuWindowCommand.Choose))
        {
            BeginEditing();
        }

        // The command is consumed every update, so a Choose left over from before cannot start an
        // edit later.
        PendingCommand = MenuWindowCommand.None;
        base.OnUpdate();
    }

    /// <inheritdoc />
    protected override void OnLoadData()
    {
        // The get-data script is optional; with none, Data keeps its current value and the caret
        // still moves to its end.
        if (GetDataScript.Length > 0)
        {
            Run(GetDataScript);
        }

        // Loaded text may have any length, so the caret is put back at its end.
        Caret = Data.Length;
    }

    /// <inheritdoc />
    protected override void OnSaveData() => Run(SetDataScript);

    /// <summary>Gets or sets the width.</summary>
    [ScriptParam(ScriptParamType.Int32, "Width")]
    public int Width
    {
        get => LayoutWidth;
        set => LayoutWidth = value;
    }

    /// <inheritdoc />
    public override bool IsInteractive => true;

    /// <inheritdoc />
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        base.OnExportVars(variables);
        // Scripts see the text through zData with the same 40-character capacity as DataCapacity.
        variables.BindText(this, "zData", () => Data, value => Data = value, DataCapacity);
    }

    /// <summary>
    /// The order must match BindScriptParameters, which reads the arguments positionally in this
    /// same sequence.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new TaskParameter("Width", ScriptParamType.Int32),
        new TaskParameter("String Length", ScriptParamType.Int32),
        new TaskParameter("Get Data Script", ScriptParamType.VarString),
        new TaskParameter("Set Data Script", ScriptParamType.VarString),
        new TaskParameter("On Modify Script", ScriptParamType.VarString),
        new TaskParameter("Hide Input", ScriptParamType.Bool8)
    ];

    /// <inheritdoc />
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <inheritdoc />
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // Each read consumes the next argument, so reordering these lines shifts every later
        // parameter.
        ArgumentNullException.ThrowIfNull(reader);
        Width = reader.ReadInt32();
        StringLength = reader.ReadInt32();
        GetDataScript = reader.ReadString();
        SetDataScript = reader.ReadString();
        OnModifyScript = reader.ReadString();
        HideInput = reader.ReadBool8();
    }

    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Width":
                value = Width;
                return true;
            case "String Length":
                value = StringLength;
                return true;
            case "Get Data Script":
                value = GetDataScript;
                return true;
            case "Set Data Script":
                value = SetDataScript;
                return true;
            case "On Modify Script":
                value = OnModifyScript;
                return true;
            case "Hide Input":
                value = HideInput;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Width" when value is int width:
                Width = width;
                return true;
            case "String Length" when value is int stringLength:
                StringLength = stringLength;
                return true;
            case "Get Data Script" when value is string getDataScript:
                GetDataScript = getDataScript;
                return true;
            case "Set Data Script" when value is string setDataScript:
                SetDataScript = setDataScript;
                return true;
            case "On Modify Script" when value is string onModifyScript:
                OnModifyScript = onModifyScript;
                return true;
            case "Hide Input" when value is bool hideInput:
                HideInput = hideInput;
                return true;
            // A known name with a value of the wrong type is refused here rather than handed to
            // the base class.
            case "Width":
            case "String Length":
            case "Get Data Script":
            case "Set Data Script":
            case "On Modify Script":
            case "Hide Input":
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
