using FentaTec.Core.Configuration;
using FentaTec.Input;
using FentaTec.UI;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.Host.DevTools;

/// <summary>
/// The variables window body: a filter box and a virtual list of <c>name value range default flags</c>.
/// Editing happens in place on the selected row - <see cref="DrawValueEditor"/> renders the text
/// over the row and <see cref="ICVar.TrySetText"/> decides what Enter accepts.
/// </summary>
/// <remarks>
/// A <see cref="UiElement"/> in its own right (not a <c>UiWindow</c>): the palette reuses the
/// listing and the filtering without duplicating them, and the two differ only in chrome and in
/// what happens on Escape. The owner - the window or the palette - passes the keyboard to
/// <see cref="HandleKeys"/> and routes the mouse to it; this type owns the state those inputs change.
/// </remarks>
public sealed class CVarBrowserBody : UiElement
{
    /// <summary>Column widths shared by the heading and the rows so they line up exactly.</summary>
    private const int NameColumns = 30, ValueColumns = 13, DefaultColumns = 12, FlagColumns = 7;

    private readonly CVarRegistry _registry;
    private readonly DevConsoleTheme _theme;
    private readonly List<ICVar> _matches = new();
    private readonly VirtualListView _rows;
    private string _filter = string.Empty;
    private int _selected = -1;
    private bool _editing;
    private string _error = string.Empty;

    /// <summary>The query that decides what shows.</summary>
    public TextEditState FilterEdit { get; } = new();

    /// <summary>The in-place value editor for the selected variable.</summary>
    public TextEditState ValueEdit { get; } = new();

    /// <summary>Whether the caret is in its visible half of the blink cycle.</summary>
    public bool CaretVisible { get; set; } = true;

    /// <summary>
    /// The console this editor assigns through, or <c>null</c> before one is connected.
    /// Committing through this - rather than through <see cref="ICVar.TrySetText"/> alone - is what
    /// enforces <see cref="CVarOptions.SemiCheat"/> and <see cref="CVarOptions.Cheat"/>.
    /// </summary>
    public ConsoleSystem? Console { get; init; }

    public CVarBrowserBody(CVarRegistry registry, DevConsoleTheme theme)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(theme);
        _registry = registry;
        _theme = theme;
        _rows = new VirtualListView(theme.Ui) { StickToEnd = false };
        _rows.DrawRow = DrawVariableRow;
        AddChild(_rows);
        Refresh();
    }

    /// <summary>Whether a value is being edited in place.</summary>
    public bool IsEditing => _editing;

    /// <summary>The variables the filter currently shows, in sorted order.</summary>
    public IReadOnlyList<ICVar> Matches => _matches;

    /// <summary>
    /// The surface the window's chrome paints with, or <c>null</c> before it has been resolved.
    /// </summary>
    public UiSurfaces? Surfaces { get; set; }

    /// <summary>Selected row, or <c>-1</c> when the filter shows nothing.</summary>
    public int SelectedIndex
    {
        get => _selected;
        // Clamping to -1 rather than 0 lets a caller clear the selection; an empty list always
        // forces -1, so Selected never indexes past the matches.
        set => _selected = _matches.Count == 0 ? -1 : Math.Clamp(value, -1, _matches.Count - 1);
    }

    /// <summary>The selected variable, or <c>null</c>.</summary>
    public ICVar? Selected => _selected >= 0 && _selected < _matches.Count ? _matches[_selected] : null;

    /// <summary>
    /// The rows the list currently draws, so a caller can do something with one - jump the
    /// selection to it, or ask whether the pointer is over it - without knowing how scrolling
    /// and row culling work. The caller does not draw this itself: the list is a child of this
    /// element and is drawn, culled and hit-tested by the normal walk.
    /// </summary>
    public VirtualListView Rows => _rows;

    /// <summary>Where the filter box sits, for the owner's mouse routing.</summary>
    public UiRect FilterRect { get; private set; }

    /// <summary>Re-queries the registry against the filter, keeping the selection when it still shows.</summary>
    public void Refresh()
    {
        _matches.Clear();

        foreach (ICVar variable in _registry.Search(_filter))
        {
            _matches.Add(variable);
        }

        _rows.RowCount = _matches.Count;
        // Re-applying the old index through the setter clamps it to the new count: a selection
        // past the end of a shorter list lands on the last row, or on -1 when nothing matches.
        SelectedIndex = _selected;
    }

    /// <summary>Re-queries when the filter text has changed. Call after any edit that could have changed it.</summary>
    public void ApplyFilter()
    {
        // Ordinal comparison, so a change of case alone still re-queries.
        if (!string.Equals(_filter, FilterEdit.Text, StringComparison.Ordinal))
        {
            _filter = FilterEdit.Text;
            // A new query resets the selection and scroll, because the old index would point at a
            // different variable in the new list.
            _selected = -1;
            _rows.SnapTo(0f);
            Refresh();
        }
    }

    /// <summary>Opens the selected variable for inline editing, if it can be edited that way.</summary>
    public bool BeginEdit()
    {
        ICVar? variable = Selected;
        if (variable is null)
        {
            return false;
        }

        if ((variable.Flags & CVarOptions.ReadOnly) != 0)
        {
            _error = $"{variable.Name} is read-only.";
            return false;
        }

        ValueEdit.SetText(variable.ValueText);
        ValueEdit.SelectAll();
        _editing = true;
        _error = string.Empty;
        return true;
    }

    /// <summary>
    /// Assigns the value being edited. Returns <c>false</c> and leaves the editor open when the
    /// text is not valid for the variable, so a bad entry is corrected rather than lost.
    /// </summary>
    public bool CommitEdit()
    {
        if (!_editing || Selected is not { } variable)
        {
            return false;
        }

        // MayAssign runs before TrySetText so a blocked cheat variable is never written; with no
        // console connected the check is skipped and only the variable's own validation applies.
        if (Console?.MayAssign(variable, out string? blocked) == false)
        {
            // MayAssign returning false is taken to have set the reason, hence the null-forgiving
            // read.
            _error = blocked!;
            return false;
        }

        if (!variable.TrySetText(ValueEdit.Text, out string? error))
        {
            // A validator that fails without a reason still leaves a visible message, and the
            // editor stays open with the rejected text.
            _error = error ?? $"'{ValueEdit.Text}' is not valid for {variable.Name}.";
            return false;
        }

        _editing = false;
        _error = string.Empty;
        return true;
    }

    /// <summary>Discards the edit and leaves the value as it was.</summary>
    public void CancelEdit()
    {
        _editing = false;
        _error = string.Empty;
    }

    /// <summary>
    /// Steps a discrete variable to its next choice, so such variables act as a toggle rather
    /// than a text box. Returns <c>false</c> when the variable has no choice list.
    /// </summary>
    public bool CycleSelected()
    {
        ICVar? variable = Selected;
        if (variable is null || (variable.Flags & CVarOptions.ReadOnly) != 0)
        {
            return false;
        }

        IReadOnlyList<string> choices = variable.ValueChoices;
        if (choices.Count == 0)
        {
            return false;
        }

        // A current value that matches no choice starts from index 0, so the first press moves to
        // the second choice rather than the first.
        int at = 0;
        for (int i = 0; i < choices.Count; i++)
        {
            if (choices[i].Equals(variable.ValueText, StringComparison.OrdinalIgnoreCase))
            {
                at = i;
                break;
            }
        }

        // Checked after the choice scan but before any write, so a blocked toggle leaves the value
        // untouched.
        if (Console?.MayAssign(variable, out string? blocked) == false)
        {
            _error = blocked!;
            return false;
        }

        // Wraps to the first choice after the last: with three choices, index 2 steps to (2+1)%3 =
        // 0.
        string next = choices[(at + 1) % choices.Count];
        if (!variable.TrySetText(next, out string? error))
        {
            // Unlike CommitEdit, a rejected toggle with no reason clears the error line instead of
            // inventing one.
            _error = error ?? string.Empty;
            return false;
        }

        _error = string.Empty;
        return true;
    }

    /// <summary>Puts the selected variable back to its default value. <c>false</c> when it cannot be reset.</summary>
    public bool ResetSelected()
    {
        ICVar? variable = Selected;
        if (variable is null || (variable.Flags & CVarOptions.ReadOnly) != 0)
        {
            return false;
        }

        // Reset bypasses MayAssign, so cheat flags do not stop a return to the default; only
        // ReadOnly does.
        variable.Reset();
        return true;
    }

    /// <summary>
    /// Which row lies under <paramref name="point"/>, or <c>-1</c>. Delegates to the list, which
    /// knows its own row height, scroll offset and bounds, so the answer and what is drawn
    /// cannot come out of step.
    /// </summary>
    public int RowAt(UiVec2 point) => _rows.RowAt(point);

    /// <summary>Scrolls the list so the selected row is in view.</summary>
    public void RevealSelection()
    {
        _rows.EnsureVisible(_selected);
    }

    /// <summary>
    /// Applies one frame of keyboard input: editing keys while a value is open, otherwise
    /// navigation, toggling, reset and the filter. Escape outside an edit calls <paramref name="close"/>.
    /// </summary>
    internal void HandleKeys(KeyboardState keyboard, float elapsed, bool control, bool shift, PromptEditor editor, Action close)
    {
        // While a value is open every key belongs to the editor, so Escape cancels the edit
        // instead of closing the owner and typing never reaches the filter.
        if (IsEditing)
        {
            if (keyboard.WasPressed(KeyCode.Escape))
            {
                CancelEdit();
                return;
            }

            if (keyboard.WasPressed(KeyCode.Enter) || keyboard.WasPressed(KeyCode.NumPadEnter))
            {
                CommitEdit();
                return;
            }

            editor.EditText(ValueEdit, keyboard, elapsed, control, shift);
            return;
        }

        if (keyboard.WasPressed(KeyCode.Escape))
        {
            close();
            return;
        }

        if (editor.Up.Poll(keyboard, KeyCode.Up, elapsed))
        {
            // Up stops at row 0; Down relies on the SelectedIndex setter to stop at the last row.
            SelectedIndex = Math.Max(0, SelectedIndex - 1);
            RevealSelection();
        }

        if (editor.Down.Poll(keyboard, KeyCode.Down, elapsed))
        {
            SelectedIndex++;
            RevealSelection();
        }

        if (keyboard.WasPressed(KeyCode.Enter) || keyboard.WasPressed(KeyCode.NumPadEnter))
        {
            // Variables with a choice list toggle on Enter; anything else opens the text editor,
            // and BeginEdit reports read-only ones in the error line.
            if (!CycleSelected())
            {
                BeginEdit();
            }

            // Restarting the blink keeps the caret visible at the moment the editor opens.
            editor.ResetBlink();
            return;
        }

        if (control && keyboard.WasPressed(KeyCode.R))
        {
            ResetSelected();
            return;
        }

        // Filter typing comes last so navigation and shortcut keys handled above are not also
        // typed into the query.
        if (editor.EditText(FilterEdit, keyboard, elapsed, control, shift))
        {
            ApplyFilter();
        }
    }

    /// <summary>
    /// Filter box, four units of spacing around it and one row for the column headings; the list is
    /// arranged below this.
    /// </summary>
    private float HeaderHeight => _theme.ControlHeight + _theme.Unit * 4f + _theme.RowHeight;

    /// <summary>
    /// Height reserved for the error line. Zero when there is no error, so the rows take the
    /// whole pane.
    /// </summary>
    private float FooterHeight => _error.Length != 0 ? _theme.ControlHeight + _theme.Unit : 0f;

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        _rows.RowHeight = _theme.RowHeight;
        _rows.Measure(context, available);
        return available;
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        float top = MathF.Round(contentRect.Y + HeaderHeight);
        // The bottom is never above the top, so a pane shorter than header plus footer gives the
        // list zero height rather than a negative one.
        _rows.Arrange(UiRect.FromEdges(
            contentRect.X, top, contentRect.Right, MathF.Max(top, MathF.Round(contentRect.Bottom - FooterHeight))));
    }

    protected override void OnDraw(UiPainter painter)
    {
        DrawFilterBox(painter);
        DrawColumnHeadings(painter);
    }

    /// <summary>
    /// Over the rows: a failed edit's reason takes the bottom of the pane rather than one of
    /// the rows.
    /// </summary>
    protected override void OnDrawOverlay(UiPainter painter)
    {
        if (_error.Length == 0)
        {
            return;
        }

        // Painted in the overlay pass so the band sits over the list's area; ArrangeContent has
        // already shortened the list by FooterHeight to leave it free.
        UiRect band = new(Bounds.X, MathF.Round(Bounds.Bottom - FooterHeight), Bounds.Width, FooterHeight);
        painter.FillRect(band, _theme.Ui.Danger.WithAlpha(28));
        // The accent stripe is at least two pixels wide however small the unit.
        painter.FillRect(new UiRect(band.X, band.Y, MathF.Max(2f, _theme.Unit * 0.5f), band.Height), _theme.Ui.Danger);
        painter.DrawText(_theme.BodyFont, _error, new UiVec2(
            MathF.Round(band.X + _theme.Gutter),
            MathF.Round(band.Y + (band.Height - _theme.BodyFont.LineHeight(_theme.BodySize)) * 0.5f)),
            _theme.BodySize, _theme.Ui.Danger);
    }

    private void DrawFilterBox(UiPainter painter)
    {
        float unit = _theme.Unit;
        var box = new UiRect(
            MathF.Round(Bounds.X + _theme.Gutter),
            MathF.Round(Bounds.Y + unit * 2f),
            MathF.Round(Bounds.Width - _theme.Gutter * 2f),
            _theme.ControlHeight);
        // Recorded while drawing so the owner's mouse routing hits the box where it was last
        // painted.
        FilterRect = box;

        float textY = MathF.Round(box.Y + (box.Height - _theme.BodyFont.LineHeight(_theme.BodySize)) * 0.5f);
        float textX = MathF.Round(box.X + unit * 2f);
        painter.DrawText(_theme.BodyFont,
            FilterEdit.Text.Length > 0 ? FilterEdit.Text : "filter variables",
            new UiVec2(textX, textY), _theme.BodySize,
            FilterEdit.Text.Length > 0 ? _theme.Ui.Text : _theme.Ui.TextDisabled);

        string count = $"{_matches.Count}";
        painter.DrawText(_theme.SmallFont, count,
            new UiVec2(MathF.Round(box.Right - unit * 2f - _theme.SmallFont.MeasureWidth(count, _theme.SmallSize)),
                MathF.Round(box.Y + (box.Height - _theme.SmallFont.LineHeight(_theme.SmallSize)) * 0.5f)),
            _theme.SmallSize, _theme.Ui.TextMuted);
    }

    private void DrawColumnHeadings(UiPainter painter)
    {
        float cell = _theme.Cell;
        float y = MathF.Round(Bounds.Y + _theme.Unit * 3f + _theme.ControlHeight);
        float x0 = MathF.Round(Bounds.X + _theme.Gutter);
        var heading = _theme.Ui.TextDisabled;
        painter.DrawText(_theme.SmallFont, "NAME", new UiVec2(x0, y), _theme.SmallSize, heading);
        painter.DrawText(_theme.SmallFont, "VALUE", new UiVec2(MathF.Round(x0 + cell * NameColumns), y), _theme.SmallSize, heading);
        painter.DrawText(_theme.SmallFont, "DEFAULT", new UiVec2(MathF.Round(x0 + cell * (NameColumns + ValueColumns)), y), _theme.SmallSize, heading);
        painter.DrawText(_theme.SmallFont, "FLAGS", new UiVec2(MathF.Round(x0 + cell * (NameColumns + ValueColumns + DefaultColumns)), y), _theme.SmallSize, heading);
        // A one-pixel rule along the bottom of the header, on the line where the list begins.
        painter.FillRect(new UiRect(Bounds.X, MathF.Round(Bounds.Y + HeaderHeight - 1f), Bounds.Width, 1f), _theme.Ui.Border);
    }

    private void DrawVariableRow(UiPainter painter, int row, UiRect rect)
    {
        // The list may ask for rows beyond the matches after a Refresh shrinks them, so
        // out-of-range rows draw nothing.
        if (row < 0 || row >= _matches.Count)
        {
            return;
        }

        ICVar variable = _matches[row];
        bool selected = row == _selected;
        float cell = _theme.Cell;

        if (selected)
        {
            painter.FillRect(rect, _theme.Ui.Selection);
        }
        else if ((row & 1) == 1)
        {
            // Alternate rows get a faint band; the selection fill replaces it on the selected row.
            painter.FillRect(rect, _theme.Ui.Text.WithAlpha(8));
        }

        // Any variable changed from its default gets a stripe at its left edge and its value drawn
        // in the accent colour.
        if (!variable.IsDefault)
        {
            painter.FillRect(
                new UiRect(rect.X, rect.Y, MathF.Max(2f, _theme.Unit * 0.5f), rect.Height), _theme.Ui.Accent);
        }

        float textY = MathF.Round(rect.Y + (rect.Height - _theme.BodyFont.LineHeight(_theme.BodySize)) * 0.5f);
        float x0 = MathF.Round(rect.X + _theme.Gutter);

        // Each text is cut to one column fewer than its slot, leaving a blank column before the
        // next heading.
        painter.DrawText(_theme.BodyFont, TextFit.ToColumns(variable.Name, NameColumns - 1),
            new UiVec2(x0, textY), _theme.BodySize, _theme.SyntaxVariable);

        float x1 = MathF.Round(x0 + cell * NameColumns);
        if (selected && _editing)
        {
            // The editor box starts one unit left of the value column so its text, inset by a
            // unit, lines up with unedited values.
            DrawValueEditor(painter, new UiRect(x1 - _theme.Unit, rect.Y + 1f, cell * ValueColumns, rect.Height - 2f), textY);
        }
        else
        {
            painter.DrawText(_theme.BodyFont, TextFit.ToColumns(variable.ValueText, ValueColumns - 1),
                new UiVec2(x1, textY), _theme.BodySize, variable.IsDefault ? _theme.Ui.Text : _theme.Ui.Accent);
        }

        painter.DrawText(_theme.SmallFont, TextFit.ToColumns(variable.DefaultText, DefaultColumns - 1),
            new UiVec2(MathF.Round(x0 + cell * (NameColumns + ValueColumns)), MathF.Round(rect.Y + (rect.Height - _theme.SmallFont.LineHeight(_theme.SmallSize)) * 0.5f)),
            _theme.SmallSize, _theme.Ui.TextDisabled);

        painter.DrawText(_theme.SmallFont, FlagLetters(variable.Flags),
            new UiVec2(MathF.Round(x0 + cell * (NameColumns + ValueColumns + DefaultColumns)), MathF.Round(rect.Y + (rect.Height - _theme.SmallFont.LineHeight(_theme.SmallSize)) * 0.5f)),
            _theme.SmallSize, _theme.Ui.TextMuted);

        float x3 = MathF.Round(x0 + cell * (NameColumns + ValueColumns + DefaultColumns + FlagColumns));
        // The help text fills whatever width is left after the flags column; under seven cells it
        // is dropped entirely.
        int helpCols = Math.Max(0, (int)((rect.Right - x3 - _theme.Gutter) / cell));
        string help = variable.Help.Length > 0 ? variable.Help : variable.RangeText;
        if (helpCols > 6 && help.Length > 0)
        {
            painter.DrawText(_theme.SmallFont, TextFit.ToColumns(help, helpCols), new UiVec2(x3,
                MathF.Round(rect.Y + (rect.Height - _theme.SmallFont.LineHeight(_theme.SmallSize)) * 0.5f)),
                _theme.SmallSize, _theme.Ui.TextMuted);
        }
    }

    /// <summary>
    /// The text field over a selected row. Drawn where the value would be; Enter validates it
    /// through <see cref="ICVar.TrySetText"/> and Escape restores the previous value.
    /// </summary>
    private void DrawValueEditor(UiPainter painter, UiRect box, float textY)
    {
        painter.FillRect(box, _theme.Ui.SurfaceRaised);
        painter.StrokeRect(box, 1f, _theme.Ui.Accent);

        float x = MathF.Round(box.X + _theme.Unit);
        if (ValueEdit.HasSelection)
        {
            // Selection and caret positions are character index times cell width, which holds only
            // for a fixed-width body font.
            painter.FillRect(
                new UiRect(MathF.Round(x + ValueEdit.SelectionStart * _theme.Cell), box.Y + 2f,
                    MathF.Round((ValueEdit.SelectionEnd - ValueEdit.SelectionStart) * _theme.Cell), box.Height - 4f),
                _theme.Ui.Selection);
        }

        painter.DrawText(_theme.BodyFont, ValueEdit.Text, new UiVec2(x, textY), _theme.BodySize, _theme.Ui.Text);

        if (CaretVisible)
        {
            painter.FillRect(
                new UiRect(MathF.Round(x + ValueEdit.Caret * _theme.Cell), box.Y + 2f,
                    MathF.Max(1f, MathF.Round(_theme.Cell * 0.1f)), box.Height - 4f), _theme.Ui.Accent);
        }
    }

    /// <summary>One letter per flag, packed. Blank when none apply, so the column reads at a glance.</summary>
    private static string FlagLetters(CVarOptions flags)
    {
        // Six slots cover the five flags tested below, with one to spare.
        Span<char> letters = stackalloc char[6];
        int n = 0;
        if ((flags & CVarOptions.Archive) != 0)
        {
            letters[n++] = 'A';
        }

        if ((flags & CVarOptions.RequiresRestart) != 0)
        {
            letters[n++] = 'C';
        }

        if ((flags & CVarOptions.ReadOnly) != 0)
        {
            letters[n++] = 'R';
        }

        if ((flags & CVarOptions.Cheat) != 0)
        {
            letters[n++] = '!';
        }

        if ((flags & CVarOptions.Developer) != 0)
        {
            letters[n++] = 'D';
        }

        return n == 0 ? string.Empty : new string(letters[..n]);
    }
}
