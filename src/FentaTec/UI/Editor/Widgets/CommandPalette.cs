using FentaTec.Core.Configuration;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Actions;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using KeyCode = FentaTec.Input.KeyCode;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>
/// The search surface: a single field narrowing the given entries by title and detail as it's typed.
/// Enabled matches come first, then the better-scoring ones, then display order.
///
/// A one-off surface like <see cref="Tooltip"/>: the rows are specific to it and nobody reuses them, so
/// it composes a field and a list from the kit rather than inventing a widget nothing else shares.
/// </summary>
public sealed class CommandPalette : Popup
{
    /// <summary>
    /// At most this many rows are visible; also the page size for PageUp and PageDown and the
    /// scroll window width.
    /// </summary>
    private const int MaxRows = 12;

    private readonly IReadOnlyList<PaletteEntry> _entries;
    private readonly QueryField _query;
    private readonly List<PaletteEntry> _matches = [];
    /// <summary>
    /// Index into _matches; reset to 0 on every refresh, so it can point past an empty list until
    /// Select or RunSelected bounds-check it.
    /// </summary>
    private int _selected;
    /// <summary>
    /// Index of the first visible row; only its integer part is used when placing rows.
    /// </summary>
    private float _scroll;
    private Func<string, PaletteEntry>? _typed;

    /// <summary>
    /// Turns a non-empty query into an extra entry shown ahead of the matches, or null to offer none.
    /// Setting it refreshes the list.
    /// </summary>
    public Func<string, PaletteEntry>? Typed
    {
        get => _typed;
        set
        {
            _typed = value;
            Refresh();
        }
    }

    private CommandPalette(EditorTheme theme, IReadOnlyList<PaletteEntry> entries, string placeholder)
        : base(theme)
    {
        _entries = entries;
        _query = new QueryField(theme, this) { Placeholder = placeholder, SelectAllOnFocus = false };
        _query.TextChanged += _ => Refresh();
        AddChild(_query);
        Placement = PopupPlacement.Below;
        Refresh();
    }

    /// <summary>The palette's own query text</summary>
    public string Query { get => _query.Text; set => _query.Text = value; }

    public IReadOnlyList<PaletteEntry> Matches => _matches;

    public override bool SwallowsDismissingPress => false;

    /// <summary>
    /// Opens the palette at the top-centre of the editor and focuses its field. <paramref name="entries"/>
    /// is the whole corpus, in display order.
    /// </summary>
    public static CommandPalette Open(EditorRoot root, IReadOnlyList<PaletteEntry> entries, string placeholder = "Type a command or an object's name")
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(entries);
        var palette = new CommandPalette(root.Theme, entries, placeholder);

        var width = MathF.Min(root.Theme.Px(620), root.Bounds.Width - root.Theme.Px(40));
        palette.Anchor = new UiRect(MathF.Round(root.Bounds.Center.X - width * 0.5f), root.Bounds.Y + root.Theme.Px(56), width, 0);
        root.CloseAllPopups();
        root.ShowPopup(palette);
        palette._query.Focus();
        return palette;
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        // Always room for at least one row, so the "Nothing matches." line fits when the list is
        // empty.
        var rows = Math.Max(1, Math.Min(MaxRows, _matches.Count));
        return new UiVec2(Anchor.Width, Header + rows * Row + Theme.Px(6));
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        var padding = Theme.Px(8);
        _query.Place(context, new UiRect(contentRect.X + padding, contentRect.Y + padding, contentRect.Width - padding * 2, Theme.ControlHeight + Theme.Px(4)));
    }

    /// <summary>The field at the head of the content, then one row per match</summary>
    private float Header => Theme.ControlHeight + Theme.Px(4) + Theme.Px(16);

    private float Row => Theme.RowHeight + Theme.Px(4);

    /// <summary>
    /// Rows are placed relative to the scroll offset: with _scroll 3, match 3 lands directly under
    /// the header.
    /// </summary>
    private UiRect RowRect(int index) => new(Bounds.X + Theme.Px(6), Bounds.Y + Header + (index - (int)_scroll) * Row, Bounds.Width - Theme.Px(12), Row);

    private int EntryAt(UiVec2 point)
    {
        // Only the visible window is hit-tested, so rows scrolled out of view never take a press.
        for (var index = (int)_scroll; index < Math.Min(_matches.Count, (int)_scroll + MaxRows); index++)
        {
            if (RowRect(index).Contains(point))
                return index;
        }

        return -1;
    }

    private void Refresh()
    {
        // Surrounding whitespace is ignored, so a query of only spaces acts like an empty field.
        var query = _query.Text.Trim();
        _matches.Clear();

        if (query.Length == 0)
        {
            /*
             * An empty field is a menu of everything: enabled entries keep their display order, and
             * greyed ones follow, since nothing in a palette is hidden just because it can't run right now.
             */
            _matches.AddRange(_entries.Where(entry => entry.IsEnabled));
            _matches.AddRange(_entries.Where(entry => !entry.IsEnabled));
        }
        else
        {
            /* Title and detail are both scored; a detail match counts for less than a title match. */
            _matches.AddRange(_entries
                .Select((entry, order) => (entry, order, best: Math.Max(
                    ConsoleSuggester.Score(entry.Title, query) ?? -1,
                    (ConsoleSuggester.Score(entry.Detail ?? string.Empty, query) ?? -1) - 300)))
                .Where(match => match.best >= 0)
                .OrderByDescending(match => match.entry.IsEnabled)
                .ThenByDescending(match => match.best)
                .ThenBy(match => match.order)
                .Select(match => match.entry));
        }

        /* An entry made from the query itself comes first. */
        if (query.Length > 0 && _typed?.Invoke(query) is { } typed)
            _matches.Insert(0, typed);

        // Any change to the list resets selection and scroll to the top so neither can point past
        // the new matches.
        _selected = 0;
        _scroll = 0;
    }

    private void Select(int index)
    {
        if (_matches.Count == 0)
            return;

        // Clamping lets PageUp and PageDown overshoot and land on the first or last match.
        _selected = Math.Clamp(index, 0, _matches.Count - 1);
        // Scroll just enough to bring the selection into the visible window: selecting 14 with 12
        // rows scrolls to 3.
        if (_selected < _scroll)
            _scroll = _selected;
        else if (_selected >= _scroll + MaxRows)
            _scroll = _selected - MaxRows + 1;
    }

    private void RunSelected()
    {
        // Disabled entries can be selected and shown but never run.
        if (_selected < 0 || _selected >= _matches.Count || !_matches[_selected].IsEnabled)
            return;

        var entry = _matches[_selected];
        // The palette closes before the entry runs, so an entry that opens another popup is not
        // dismissed by this close.
        Close();
        entry.Run();
    }

    protected internal override bool OnPointerDown(in PointerEvent e)
    {
        var index = EntryAt(e.Position);
        if (e.Button is PointerButton.Left && index >= 0)
        {
            _selected = index;
            RunSelected();
            return true;
        }

        // A press outside the rows but inside the palette is consumed; one outside it falls
        // through.
        return base.Bounds.Contains(e.Position);
    }

    protected internal override void OnPointerMove(in PointerEvent e)
    {
        var index = EntryAt(e.Position);
        if (index >= 0)
            _selected = index;
    }

    protected internal override bool OnWheel(UiVec2 position, float notches, KeyModifiers modifiers)
    {
        // Wheel notches scroll up for positive values; the range stops so the last page is full,
        // and is 0 when everything fits.
        _scroll = Math.Clamp(_scroll - notches, 0, Math.Max(0, _matches.Count - MaxRows));
        return true;
    }

    protected internal override bool OnKeyDown(in KeyEvent e)
    {
        switch (e.Key)
        {
            case KeyCode.Escape:
                Close();
                return true;
            case KeyCode.Enter or KeyCode.NumEnter:
                RunSelected();
                return true;
            case KeyCode.Down:
                Select(_selected + 1);
                return true;
            case KeyCode.Up:
                Select(_selected - 1);
                return true;
            case KeyCode.PageDown:
                Select(_selected + MaxRows);
                return true;
            case KeyCode.PageUp:
                Select(_selected - MaxRows);
                return true;
            default:
                return false;
        }
    }

    protected override void OnDraw(UiPainter painter)
    {
        base.OnDraw(painter);

        if (_matches.Count == 0)
        {
            EditorDraw.Label(painter, Theme, "Nothing matches.", new UiRect(Bounds.X + Theme.Px(14), Bounds.Y + Header, Bounds.Width, Row), Theme.TextDisabled);
            return;
        }

        var first = (int)_scroll;
        for (var index = first; index < Math.Min(_matches.Count, first + MaxRows); index++)
            DrawEntry(painter, _matches[index], RowRect(index), index == _selected);
    }

    private void DrawEntry(UiPainter painter, PaletteEntry entry, UiRect row, bool selected)
    {
        if (selected)
            EditorDraw.Fill(painter, Theme, row, Theme.Selection);

        var x = row.X + Theme.Px(8);
        if (entry.Icon is not KitIcon.None)
            EditorDraw.Icon(painter, Theme, entry.Icon, new UiRect(x, row.Y, Theme.IconSize, row.Height), EditorIcons.KindColour(entry.Icon) ?? Theme.Icon);
        x += Theme.IconSize + Theme.Px(8);

        var right = row.Right - Theme.Px(10);
        // Shortcut is laid out first at the right edge, then detail to its left; each one narrows
        // the space left for the title.
        foreach (var hint in new[] { entry.Shortcut, entry.Detail })
        {
            // Null and empty hints take no space.
            if (hint is not { Length: > 0 })
                continue;

            var width = Theme.SmallFont.MeasureWidth(hint, Theme.SmallTextSize);
            var y = MathF.Round(row.Y + (row.Height - Theme.SmallFont.LineHeight(Theme.SmallTextSize)) * 0.5f);
            painter.DrawText(Theme.SmallFont, hint, new UiVec2(right - width, y), Theme.SmallTextSize, Theme.TextMuted);
            right -= width + Theme.Px(14);
        }

        EditorDraw.Label(painter, Theme, entry.Title, new UiRect(x, row.Y, right - x, row.Height),
            entry.IsEnabled ? Theme.Text : Theme.TextDisabled);
    }

    /// <summary>The palette's field: editing plus this surface's own keys forwarded ahead of it.</summary>
    private sealed class QueryField : TextField
    {
        private readonly CommandPalette _palette;

        public QueryField(EditorTheme theme, CommandPalette palette) : base(theme) => _palette = palette;

        /// <summary>Escape, Enter and arrows belong to the list; everything else edits the query</summary>
        protected internal override bool OnKeyDown(in KeyEvent e) => e.Key switch
        {
            KeyCode.Escape or KeyCode.Enter or KeyCode.NumEnter
                or KeyCode.Up or KeyCode.Down or KeyCode.PageUp or KeyCode.PageDown
                => _palette.OnKeyDown(e),
            _ => base.OnKeyDown(e)
        };
    }
}
