/*
 * Shows a config script as an editable form, one row per value, and saves edits into the mission
 * project. Open reads the file through the host and parses it into a ConfigDocument. Build then
 * turns each call's values into grid rows, and each row writes straight back into that document.
 * Save compiles the document and writes it to the workspace at the same path, with any LOCAL:
 * prefix removed. OnUpdate enables the buttons from the document's dirty state on every update,
 * and Say sets the footer line that OnDraw paints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FentaTec.Editor.Core.Configs;
using FentaTec.Editor.Core.Missions;
using FentaTec.Host.Editor;
using FentaTec.Input;
using FentaTec.Scripting.Qsc;
using FentaTec.UI;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Panels;

/// <summary>Open a weapon or proximity-mine script and edit what the level makes of it, by the name the game shows.</summary>
internal sealed class ConfigPanel : EditorElement
{
    /// <summary>
    /// Checked case-insensitively in Save; a path starting with it is written to the project
    /// without these six characters.
    /// </summary>
    private const string LocalDevice = "LOCAL:";
    private readonly IEditorHost _host;
    private readonly MissionWorkspace _workspace;
    private readonly Action<string> _openScript;
    private readonly PropertyGrid _grid;
    private readonly Button _save;
    private readonly Button _revert;
    private readonly Button _asScript;
    /// <summary>
    /// Stays null until Open succeeds; Build, Save, the title and the dirty state all treat null as
    /// nothing open.
    /// </summary>
    private ConfigDocument? _document;

    /// <summary>The in-archive path the open script came from; the saved copy lands at the same path in the mission project.</summary>
    private string? _path;

    /// <summary>
    /// The single footer line: each Say replaces it, and the flag picks the error or muted colour.
    /// </summary>
    private string _message = string.Empty;
    private bool _messageIsError;

    public ConfigPanel(EditorTheme theme, IEditorHost host, MissionWorkspace workspace, Action<string> openScript)
        : base(theme)
    {
        _host = host;
        _workspace = workspace;
        _openScript = openScript;

        _grid = new PropertyGrid(theme) { EmptyText = "Double-click a weapon or ammo script in Content to edit it here." };
        _save = new Button(theme, "Save", KitIcon.Save) { Style = ButtonStyle.Primary, IsEnabled = false, Tooltip = "Compile and save into the project (Ctrl+S)" };
        _save.Clicked += Save;
        _revert = new Button(theme, "Revert", KitIcon.Undo) { IsEnabled = false, Tooltip = "Put every value back as the file has it" };
        // Reads _document at click time, so it reverts whichever document is open then; the button
        // stays disabled until OnUpdate sees changes.
        _revert.Clicked += () => { _document?.RevertAll(); Say("Every value put back.", error: false); };
        _asScript = new Button(theme, "Open as Script", KitIcon.Script) { IsEnabled = false, Tooltip = "Edit the script itself in the Script panel" };
        // Copies the field to a local before the null check and the callback.
        _asScript.Clicked += () => { string? path = _path; if (path is not null) _openScript(path); };

        foreach (UiElement child in new UiElement[] { _grid, _save, _revert, _asScript })
            AddChild(child);
    }

    public string EditorName => _document is null ? "Config Editor" : _document.Title + " Editor";
    public bool IsDirty => _document?.IsDirty ?? false;

    /// <summary>The tab name of a script that opens in this panel, or <c>null</c> when its bytes are not a config script.</summary>
    public static string? EditorFor(ReadOnlyMemory<byte> bytes)
    {
        // Parses the whole script just to get its title, so the tab name matches what EditorName
        // gives once it is open.
        ConfigDocument? document = ConfigDocument.TryRead(bytes);
        return document is null ? null : document.Title + " Editor";
    }

    public bool Open(string path)
    {
        // On a failed read or parse this returns false and keeps the current document, path and
        // form as they were.
        if (!_host.TryReadFile(path, out ReadOnlyMemory<byte> bytes) || ConfigDocument.TryRead(bytes) is not { } document)
            return false;

        _document = document;
        _path = path;
        Build();
        // Slashes become the platform separator so Path can split the name: "a/b/c.qsc" is shown
        // as "b/c.qsc".
        Say($"{Path.GetFileName(Path.GetDirectoryName(path.Replace('/', Path.DirectorySeparatorChar)))}/{Path.GetFileName(path)}: changes are saved into the project; the game's own file is left as it is.", error: false);
        return true;
    }

    // ----------------------------------------------------------------- layout -

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
        => available;

    /// <summary>
    /// The button states are worked out again on every update rather than after each edit, so they
    /// follow the document however it changed.
    /// </summary>
    protected override void OnUpdate(float elapsedSeconds)
    {
        bool dirty = IsDirty;
        _save.IsEnabled = dirty;
        _revert.IsEnabled = dirty;
        _asScript.IsEnabled = _path is not null;
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        float pad = Theme.Px(8);
        // The grid starts below a toolbar band: one control height with a pad above and below.
        float top = Theme.ControlHeight + pad * 2;

        // Walks leftwards from the right edge in the order asScript, revert, save, so Save ends up
        // leftmost. Each button is its text width plus 44 scaled pixels wide, with a 4-pixel gap.
        float x = contentRect.Right - pad;
        foreach (Button button in new[] { _asScript, _revert, _save })
        {
            float width = Theme.Font.MeasureWidth(button.Text.AsSpan(), Theme.TextSize) + Theme.Px(22 * 2);
            x -= width;
            button.Place(context, new UiRect(x, contentRect.Y + pad, width, Theme.ControlHeight));
            x -= Theme.Px(4);
        }

        // Keeps a row plus 4 pixels free under the grid for the message that OnDraw paints.
        float footer = Theme.RowHeight + Theme.Px(4);
        _grid.Place(context, UiRect.FromEdges(contentRect.X, contentRect.Y + top, contentRect.Right, contentRect.Bottom - footer));
    }

    protected override void OnDraw(UiPainter painter)
    {
        float pad = Theme.Px(8);
        string title = _document is null || _path is null
            ? "Config Editor"
            : _document.Title + "  •  " + Path.GetFileName(Path.GetDirectoryName(_path.Replace('/', Path.DirectorySeparatorChar))) + (IsDirty ? "  •  modified" : string.Empty);
        // The title runs up to Save's left edge, so it depends on ArrangeContent having placed the
        // buttons.
        EditorDraw.Label(painter, Theme, title, new UiRect(Bounds.X + pad, Bounds.Y + pad, _save.Bounds.X - Bounds.X - pad * 2, Theme.ControlHeight), Theme.Text);
        painter.FillRect(new UiRect(Bounds.X, _grid.Bounds.Y - Theme.Hairline, Bounds.Width, Theme.Hairline), Theme.Border);

        EditorDraw.Label(painter, Theme, _message, new UiRect(Bounds.X + pad, Bounds.Bottom - Theme.RowHeight - Theme.Px(2), Bounds.Width - pad * 2, Theme.RowHeight),
            _messageIsError ? Theme.Error : Theme.TextMuted);
    }

    protected internal override bool OnKeyDown(in KeyEvent e)
    {
        // Ctrl+S is only taken when there is something to save; otherwise the key passes to the
        // base handler.
        if (e.Control && e.Key == KeyCode.S && IsDirty) { Save(); return true; }
        return base.OnKeyDown(e);
    }

    // ------------------------------------------------------------- the form -

    private void Build()
    {
        // Clears first, so opening another script replaces the rows instead of adding to them.
        _grid.Clear();
        ConfigDocument? document = _document;
        if (document is null)
            return;

        // Values are paired with schema fields by position and grouped by section, in the order
        // each section first appears. The call name is added to the heading only when the script
        // has more than one call.
        for (int call = 0; call < document.Calls.Count; call++)
        {
            ConfigCall config = document.Calls[call];
            foreach (IGrouping<string, (ConfigField field, int index)> section in config.Values
                         .Select((_, i) => (field: ConfigSchemas.FieldAt(config.Schema, i), index: i))
                         .GroupBy(f => f.field.Section))
            {
                _grid.Section(document.Calls.Count > 1 ? config.Name + "  •  " + section.Key : section.Key);
                foreach ((ConfigField field, int index) in section)
                    AddField(document, call, index, field);
            }
        }

        _grid.RevertAll = () => document.RevertAll();
    }

    private void AddField(ConfigDocument document, int call, int index, ConfigField field)
    {
        // The value's current shape picks the editor, so a field whose value is not the literal
        // its kind expects falls through to the default text row.
        QscExpression value = document.Calls[call].Values[index];
        string? tip = field.Tip;

        switch (field.Kind)
        {
            // A unary around an int literal, such as a negated one, still counts as an integer.
            // Typed values are rounded with Math.Round, so 3.6 becomes 4 and 2.5 becomes 2, and
            // they are only stored when final.
            case ConfigFieldKind.Integer when value is QscIntLiteral or QscUnary { Operand: QscIntLiteral }:
            {
                NumberField number = _grid.Number(field.Name, () => Number(document, call, index), (v, final) => SetIfFinal(document, call, index, ScriptValuesInteger(v), final), tip);
                number.Decimals = 0;
                number.Step = 1;
                break;
            }

            // Any numeric value is written back as a float real literal, so editing an int literal
            // turns it into a real.
            case ConfigFieldKind.Number when value is QscRealLiteral or QscIntLiteral or QscUnary:
            {
                NumberField number = _grid.Number(field.Name, () => Number(document, call, index), (v, final) => SetIfFinal(document, call, index, new QscRealLiteral((float)v), final), tip);
                number.Decimals = 3;
                number.Step = 0.01;
                break;
            }

            // A model or a sound the game reads out of the mission's own files: the editor offers the names it knows.
            case ConfigFieldKind.Text or ConfigFieldKind.TextKey when value is QscStringLiteral && ValuesOf(field) is { } kind:
                // Unlike the number rows, every change is stored at once, and the offered names
                // come from the workspace for this field's kind.
                _grid.Combo(field.Name, () => ((QscStringLiteral)document.Calls[call].Values[index]).Value, text => document.Set(call, index, new QscStringLiteral(text)),
                    () => _workspace.Values.For(kind), tip);
                break;

            // Exactly what the script wrote.
            case ConfigFieldKind.Text or ConfigFieldKind.TextKey when value is QscStringLiteral:
                _grid.Text(field.Name, () => ((QscStringLiteral)document.Calls[call].Values[index]).Value, text => document.Set(call, index, new QscStringLiteral(text)), tip);
                break;

            // The game's own choice, named by the game. `ENUM_AGAIR_WEAPON_MISSILE`: "Missile".
            case ConfigFieldKind.Choice when value is QscSymbol symbol && field.Choices.Contains(symbol.Name):
                // The menu shows friendly names but stores the raw constant at the chosen index.
                // The getter gives -1 once the value is no longer a symbol.
                _grid.Choice(field.Name, field.Choices.Select(Friendly).ToList(),
                    () => document.Calls[call].Values[index] is QscSymbol current ? IndexOf(field.Choices, current.Name) : -1,
                    choice => document.Set(call, index, new QscSymbol(field.Choices[choice])), tip);
                break;

            default:
                // Free text is parsed by TrySetText; when the text is rejected, the parse error
                // goes to the footer in the error colour.
                if (field.ConstantPrefix is { } prefix)
                    // `ENUM_COLLISION_EFFECT_DEFAULT`: a value no menu offers, but one the level may want to set.
                    _grid.Combo(field.Name, () => document.Text(call, index),
                        text => { if (!document.TrySetText(call, index, text, out string? error)) Say(field.Name + ": " + error, error: true); },
                        () => _workspace.Values.For(ValueKind.Constant, prefix), tip);
                else
                    _grid.Text(field.Name, () => document.Text(call, index),
                        text => { if (!document.TrySetText(call, index, text, out string? error)) Say(field.Name + ": " + error, error: true); },
                        tip ?? "As the script writes it: a number, a constant, or a sum of them");
                break;
        }

        // One "put back" per value.
        _grid.Revertible(() => document.IsModified(call, index), () => document.Revert(call, index));
    }

    /// <summary>
    /// A Model or Sound list wins over the TextKey kind; null means the field gets a plain text
    /// box.
    /// </summary>
    private static ValueKind? ValuesOf(ConfigField field) => field switch
    {
        { Values: ConfigValues.Model } => ValueKind.Model,
        { Values: ConfigValues.Sound } => ValueKind.Sound,
        { Kind: ConfigFieldKind.TextKey } => ValueKind.BracketedTextKey,
        _ => null,
    };

    /// <summary>
    /// A value TryGetNumber cannot read shows as 0.
    /// </summary>
    private static double Number(ConfigDocument document, int call, int index)
        => ScriptValues.TryGetNumber(document.Calls[call].Values[index], out double value) ? value : 0;

    /// <summary>A number the form typed back is written out as a whole number.</summary>
    private static QscExpression ScriptValuesInteger(double value) => ScriptValues.Integer((int)Math.Round(value));

    /// <summary>
    /// Only a value the grid marks as final reaches the document; other reports are dropped.
    /// </summary>
    private static void SetIfFinal(ConfigDocument document, int call, int index, QscExpression value, bool final)
    {
        if (final)
            document.Set(call, index, value);
    }

    /// <summary>
    /// Ordinal comparison: it returns the first match, or -1 when the item is absent.
    /// </summary>
    private static int IndexOf(IReadOnlyList<string> list, string item)
    {
        for (int i = 0; i < list.Count; i++)
            if (list[i] == item)
                return i;

        return -1;
    }

    /// <summary>`ENUM_AGAIR_WEAPON_MISSILE`: `Missile`. `ENUM_COLLISION_EFFECT_DEFAULT`: `Default`.</summary>
    private static string Friendly(string constant)
    {
        // Drops everything up to and including the first underscore, turns the remaining
        // underscores into spaces, lowercases it and capitals the first letter. A name with no
        // underscore is used whole; an empty remainder returns the constant unchanged.
        int underscore = constant.IndexOf('_', StringComparison.Ordinal);
        string rest = (underscore < 0 ? constant : constant[(underscore + 1)..]).Replace('_', ' ').ToLowerInvariant();

        // The constants fuse two words the game writes apart: the choice is "Proximity Mine".
        rest = rest.Replace("proximitymine", "proximity mine", StringComparison.Ordinal);
        return rest.Length == 0 ? constant : char.ToUpperInvariant(rest[0]) + rest[1..];
    }

    private void Save()
    {
        ConfigDocument? document = _document;
        // Without an open document and path there is nothing to write, so the shortcut and the
        // button do nothing.
        if (document is null || _path is null)
            return;

        try
        {
            // MarkSaved runs only after the write returns, so a failed write leaves the document
            // dirty and Save stays enabled; only IOException is reported in the footer.
            _workspace.WriteToProject(_path.StartsWith(LocalDevice, StringComparison.OrdinalIgnoreCase) ? _path[LocalDevice.Length..] : _path, document.Compile());
            document.MarkSaved();
            Say($"Saved into the project. The game reads it when the level is loaded again (Ctrl+R).", error: false);
        }
        catch (IOException error)
        {
            Say("Could not save: " + error.Message, error: true);
        }
    }

    /// <summary>
    /// Overwrites the previous message; there is no queue.
    /// </summary>
    private void Say(string message, bool error) { _message = message; _messageIsError = error; }
}
