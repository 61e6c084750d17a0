/*
 * Shows a searchable, scrolling table of world entities with a detail panel for the chosen one,
 * fed by an attached IWorldInspector. Each draw calls Refresh, which refills the entity list from
 * the current find text, resolves any selection requested by id, clamps the selected index and
 * refetches that entity's detail lines. The host sends key input to HandleKeys, which moves the
 * selection, asks the inspector to move the camera, or edits the find text. A VirtualListView
 * child scrolls the rows and calls back into DrawEntityRow, while the detail lines are painted as
 * an overlay along the bottom.
 */
using System.Collections.Generic;
using System.Globalization;
using FentaTec.Core.Configuration;
using FentaTec.Core.Numerics;
using FentaTec.Input;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.Host.DevTools;

/// <summary>
/// The 3-D world inspector, built as a widget: a find box, a virtual table of
/// every entity in the loaded mission/level, and a detail block for the selection.
///
/// It owns the world snapshots and the selection. The host routes input here
/// and supplies the theme.
/// </summary>
public sealed class InspectorBody : UiElement
{
    private readonly DevConsoleTheme _theme;
    private readonly VirtualListView _rows;
    /// <summary>
    /// Null until Attach is called; while null the body draws only a placeholder and Refresh does
    /// nothing.
    /// </summary>
    private IWorldInspector? _inspector;
    private readonly List<InspectableEntity> _entities = [];
    private readonly List<string> _detail = [];
    /// <summary>
    /// An id asked for before its row was listed; Refresh tries it once against the first non-empty
    /// list and then drops it.
    /// </summary>
    private int? _pendingId;
    /// <summary>
    /// -1 means nothing is selected; otherwise it indexes _entities.
    /// </summary>
    private int _selected = -1;

    public InspectorBody(DevConsoleTheme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        _theme = theme;

        // VirtualListView supplies the scrolling viewport; this class paints the columns.
        _rows = new VirtualListView(theme.Ui) { StickToEnd = false };
        _rows.DrawRow = DrawEntityRow;
        AddChild(_rows);
    }

    public TextEditState FilterEdit { get; } = new();

    /// <summary>The entities the filter currently leaves in view.</summary>
    public IReadOnlyList<InspectableEntity> Entities => _entities;

    /// <summary>The list beneath the filter box.</summary>
    public VirtualListView Rows => _rows;

    /// <summary>Whether a world is loaded at all.</summary>
    public bool HasWorld => _inspector != null;

    public int SelectedIndex
    {
        get => _selected;
        // Unlike Refresh, this setter allows -1, so a selection can be cleared; with an empty list
        // it is always -1. For example, with 5 entities a value of 9 becomes 4.
        set => _selected = _entities.Count == 0 ? -1 : Math.Clamp(value, -1, _entities.Count - 1);
    }

    public UiSurfaces? Surfaces { get; set; }

    public IWorldInspector? World => _inspector;

    public InspectableEntity? Selected => _selected >= 0 && _selected < _entities.Count
        ? _entities[_selected]
        : null;

    /// <summary>
    /// Drops the rows, detail and selection from any earlier world; the find text is kept.
    /// </summary>
    public void Attach(IWorldInspector inspector)
    {
        _inspector = inspector;
        _entities.Clear();
        _detail.Clear();
        _selected = -1;
        _rows.RowCount = 0;
    }

    public void Refresh()
    {
        if (_inspector == null)
            return;
        // The inspector fills _entities with the rows that match the find text, so the list is
        // rebuilt on every refresh.
        _inspector.Describe(FilterEdit.Text, _entities);
        _rows.RowCount = _entities.Count;

        if (_pendingId is { } awaited && _entities.Count > 0)
        {
            _pendingId = null;
            SelectById(awaited);
        }

        // A non-empty list always ends up with a selection: -1 becomes 0 and a stale index is
        // clamped to the last row. For example, index 7 with 3 rows becomes 2.
        _selected = _entities.Count == 0 ? -1 : Math.Clamp(_selected < 0 ? 0 : _selected, 0, _entities.Count - 1);
        if (Selected is { } chosen)
            _inspector.Detail(chosen.Id, _detail);
        else
            _detail.Clear();
    }

    /// <summary>The list row under a point.</summary>
    public int RowAt(UiVec2 point) => _rows.RowAt(point);

    /// <summary>Selects the row for <paramref name="id"/> when it is listed, or holds
    /// the id until a refresh with a non-empty list.</summary>
    public void SelectWhenListed(int id)
    {
        // If the row is not listed yet, the id is stored and picked up by the next Refresh with a
        // non-empty list.
        if (!SelectById(id))
            _pendingId = id;
    }

    /// <summary>Selects the row for <paramref name="id"/>, scrolling it into view if it is in the list.</summary>
    public bool SelectById(int id)
    {
        for (int i = 0; i < _entities.Count; i++)
        {
            if (_entities[i].Id != id)
                continue;
            _selected = i;
            RevealSelection();
            return true;
        }
        return false;
    }

    public void RevealSelection() => _rows.EnsureVisible(_selected);

    //──────────────────────────────────────────────────────────────────────
    // Keys. Arrows/escape/enter belong to the list; the rest belongs to the
    // find box.
    //──────────────────────────────────────────────────────────────────────

    internal void HandleKeys(KeyboardState keyboard, float elapsed, bool control, bool shift,
        PromptEditor editor, Action close)
    {
        // Escape closes the inspector and returns early, so no other key is handled in that call.
        if (keyboard.WasPressed(KeyCode.Escape))
        {
            close();
            return;
        }

        // Held arrow keys repeat to walk the list.
        if (editor.Up.Poll(keyboard, KeyCode.Up, elapsed))
        {
            // Math.Max stops Up at the first row instead of reaching -1, which would clear the
            // selection.
            SelectedIndex = Math.Max(0, SelectedIndex - 1);
            RevealSelection();
        }
        if (editor.Down.Poll(keyboard, KeyCode.Down, elapsed))
        {
            // The SelectedIndex setter clamps this at the last row.
            SelectedIndex += 1;
            RevealSelection();
        }

        // Enter moves the camera to the selected row.
        if (keyboard.WasPressed(KeyCode.Enter) && Selected is { } chosen)
            _inspector?.TryMoveCameraTo(chosen.Id);

        // The find text is edited after the list keys; a changed filter takes effect at the next
        // Refresh.
        editor.EditText(FilterEdit, keyboard, elapsed, control, shift);
    }

    //──────────────────────────────────────────────────────────────────────
    // Layout and drawing
    //──────────────────────────────────────────────────────────────────────

    private float RowHeight => _theme.RowHeight;
    /// <summary>
    /// Space above the list taken by the find box and its padding.
    /// </summary>
    private float HeaderHeight => _theme.ControlHeight + _theme.Unit * 4f;
    /// <summary>
    /// Zero when there are no detail lines, so the list then runs to the bottom. For example, 4
    /// lines at row height 20 and unit 4 give 4 × 20 + 12 = 92.
    /// </summary>
    private float DetailHeight => _detail.Count == 0 ? 0f : _detail.Count * RowHeight + _theme.Unit * 3f;

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        // The row height must be set before measuring so the list sizes its rows from the current
        // theme.
        _rows.RowHeight = RowHeight;
        _rows.Measure(context, available);
        return available;
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        // The list fills the space between the find box and the detail block.
        _rows.Arrange(UiRect.FromEdges(contentRect.X, contentRect.Y + HeaderHeight,
            contentRect.Right, MathF.Max(contentRect.Y + HeaderHeight, contentRect.Bottom - DetailHeight)));
    }

    protected override void OnDraw(UiPainter painter)
    {
        if (_inspector == null)
        {
            painter.DrawText(_theme.BodyFont, "no world loaded".AsSpan(),
                new UiVec2(Bounds.X + _theme.Cell, Bounds.Y + 10f), _theme.BodySize, _theme.Ui.TextDisabled);
            _rows.RowCount = 0;
            return;
        }
        // Refreshing here means the rows, selection and detail always match the find text as of
        // this frame.
        Refresh();
        DrawFilterBox(painter);
        if (_entities.Count == 0)
        {
            // The message depends on whether find text is filtering everything out or the world
            // simply has no entities.
            painter.DrawText(_theme.BodyFont,
                (FilterEdit.Text.Length > 0 ? "nothing matches" : "nothing to inspect — no mission loaded").AsSpan(),
                new UiVec2(Bounds.X + _theme.Cell * 2f, Bounds.Y + HeaderHeight + RowHeight * 0.4f),
                _theme.BodySize, _theme.Ui.TextDisabled);
        }
    }

    protected override void OnDrawOverlay(UiPainter painter)
    {
        if (_detail.Count == 0)
            return;
        float height = DetailHeight;
        // The panel is anchored to the bottom of the bounds and drawn as an overlay, in the space
        // ArrangeContent left free below the list.
        var panel = new UiRect(Bounds.X, Bounds.Bottom - height, Bounds.Width, height);
        painter.FillRect(panel, _theme.Ui.Surface);
        painter.FillRect(new UiRect(panel.X, panel.Y, panel.Width, 1f), _theme.Ui.Border);
        float y = panel.Y + RowHeight * 0.4f;
        foreach (var line in _detail)
        {
            painter.DrawText(_theme.BodyFont, line.AsSpan(),
                new UiVec2(panel.X + _theme.Cell, y), _theme.BodySize, _theme.Ui.TextMuted);
            y += RowHeight;
        }
    }

    private void DrawFilterBox(UiPainter painter)
    {
        var box = new UiRect(Bounds.X + _theme.Cell, Bounds.Y + 5f,
            Bounds.Width - _theme.Cell * 2f, RowHeight);
        painter.FillRect(box, _theme.Ui.Surface);
        painter.StrokeRect(box, 1f, _theme.Ui.Border);
        // Centres one line of body text vertically inside the box.
        float textY = box.Y + (box.Height - _theme.BodyFont.LineHeight(_theme.BodySize)) * 0.5f;
        painter.DrawText(_theme.BodyFont, "find".AsSpan(),
            new UiVec2(box.X + _theme.Cell * 0.75f, textY), _theme.BodySize, _theme.Ui.TextDisabled);
        painter.DrawText(_theme.BodyFont, FilterEdit.Text.AsSpan(),
            new UiVec2(box.X + _theme.Cell * 5.5f, textY), _theme.BodySize, _theme.Ui.Text);
        // The count of matching rows, drawn toward the right edge of the box.
        painter.DrawText(_theme.BodyFont, _entities.Count.ToString(CultureInfo.InvariantCulture).AsSpan(),
            new UiVec2(box.Right - _theme.Cell * 6f, textY), _theme.BodySize, _theme.Ui.TextMuted);
    }

    private void DrawEntityRow(UiPainter painter, int row, UiRect rect)
    {
        // The list may ask for rows that no longer exist after the entity list shrinks, so those
        // are skipped.
        if (row < 0 || row >= _entities.Count)
            return;
        var entity = _entities[row];

        if (row == _selected)
        {
            painter.FillRect(rect, _theme.Ui.Selection);
            // A 3-pixel accent bar on the left edge marks the selected row.
            painter.FillRect(new UiRect(rect.X, rect.Y, 3f, rect.Height), _theme.Ui.Accent);
        }
        else if ((row & 1) == 1)
        {
            // A faint stripe on odd rows makes long tables easier to follow.
            painter.FillRect(rect, _theme.Ui.Text.WithAlpha(6));
        }

        float y = rect.Y + (rect.Height - _theme.BodyFont.LineHeight(_theme.BodySize)) * 0.5f;
        float x = rect.X + _theme.Cell;
        // Column widths in theme cells; each column's x is the sum of the widths before it,
        // rounded to whole pixels.
        const int NameColumns = 28, KindColumns = 10, DistanceColumns = 9;

        // Text is cut to one cell less than its column so neighbouring columns keep a gap.
        painter.DrawText(_theme.BodyFont, TextFit.ToColumns(entity.Name, NameColumns - 1).AsSpan(),
            new UiVec2(x, y), _theme.BodySize, _theme.Ui.Text);
        painter.DrawText(_theme.SmallFont, TextFit.ToColumns(entity.Kind, KindColumns - 1).AsSpan(),
            new UiVec2(MathF.Round(x + _theme.Cell * NameColumns), y), _theme.SmallSize, _theme.Ui.TextMuted);
        painter.DrawText(_theme.SmallFont,
            Line($"{entity.DistanceMetres,6:0.0} m").AsSpan(),
            new UiVec2(MathF.Round(x + _theme.Cell * (NameColumns + KindColumns)), y), _theme.SmallSize, _theme.Ui.TextDisabled);
        painter.DrawText(_theme.SmallFont, entity.State.AsSpan(),
            new UiVec2(MathF.Round(x + _theme.Cell * (NameColumns + KindColumns + DistanceColumns)), y),
            _theme.SmallSize, _theme.Ui.TextMuted);
    }

    /// <summary>
    /// Formats with the invariant culture so the decimal point does not change with the user's
    /// locale.
    /// </summary>
    private static string Line(FormattableString text) => FormattableString.Invariant(text);
}
