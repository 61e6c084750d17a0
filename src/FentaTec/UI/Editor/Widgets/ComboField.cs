namespace FentaTec.UI.Editor.Widgets;

using FentaTec.Core.Configuration;
using FentaTec.Input;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;

/// <summary>
/// An editable value with suggestions: a text field that keeps committing whatever is typed, plus a popup
/// of known values to pick from, filtered to whatever has been typed. The catalogue itself is not kept
/// here: <see cref="Suggest"/> pulls it fresh each time the popup opens, so an item registered after the
/// field was built still shows up.
/// </summary>
public sealed class ComboField : EditorElement
{
    /// <summary>The most entries the popup lists at once.</summary>
    private const int MostShown = 200;

    private readonly TextField _text;
    private SuggestionPopup? _popup;

    /// <summary>Set while <see cref="Pick"/> pushes a value through <see cref="TextField.Accept"/>, so the
    /// text's own <see cref="TextField.TextChanged"/>/<see cref="TextField.Committed"/> neither reopen the
    /// popup nor commit a second time.</summary>
    private bool _picking;

    /// <summary>Set when the popup closed itself while the pointer was on the arrow, so the press that
    /// dismissed it does not reopen it on reaching the arrow.</summary>
    private bool _closedOnArrow;

    public ComboField(EditorTheme theme) : base(theme)
    {
        _text = new TextField(theme);

        _text.TextChanged += text =>
        {
            // Only focused edits open the list, so setting Text from code never pops it up.
            if (!_text.IsFocused || _picking) return;

            // Focus stays in the text while the list opens and closes: typing is how you filter.
            Open(text);
        };

        _text.Committed += value =>
        {
            if (_picking) return;

            ClosePopup();
            Committed?.Invoke(value);
        };

        AddChild(_text);
    }

    /// <summary>A value already accepted, typed or picked.</summary>
    public event Action<string>? Committed;

    /// <summary>The catalogue shown in the popup, pulled fresh each time it opens rather than captured at
    /// construction. Null or empty and the popup does not open: the field is then freeform editing only.</summary>
    public Func<IReadOnlyList<ComboItem>>? Suggest { get; set; }

    public string Text { get => _text.Text; set => _text.Text = value; }

    public string Placeholder { get => _text.Placeholder; set => _text.Placeholder = value; }

    /// <summary>What the popup currently lists; empty while it is closed.</summary>
    public IReadOnlyList<ComboItem> Shown => _popup?.Items ?? [];

    private float ArrowWidth => Theme.Px(22f);

    private UiRect ArrowRect => new(Bounds.Right - ArrowWidth, Bounds.Y, ArrowWidth, Bounds.Height);

    /// <summary>Opens the popup filtered by <paramref name="query"/>. An empty query, or one that names an
    /// entry exactly, lists the catalogue as it is; otherwise entries are ranked by how well their value,
    /// or less so their <see cref="ComboItem.Detail"/>, matches. Closes the popup when nothing would show.</summary>
    public void Open(string query)
    {
        if (Root is not { } root || Suggest?.Invoke() is not { Count: > 0 } all)
        {
            ClosePopup();
            return;
        }

        var typed = query.Trim();
        // Detail matches are docked 300 so they rank below a value match of similar quality; an
        // entry stays only when one of the two scores, offset included, is at least zero. Ties
        // keep catalogue order through the index captured before sorting.
        var items = (typed.Length == 0 || all.Any(item => item.Value.Equals(typed, StringComparison.OrdinalIgnoreCase))
            ? all.Take(MostShown)
            : all
                .Select((item, order) => (Item: item, Order: order, Rank: Math.Max(ConsoleSuggester.Score(item.Value, typed) ?? -1,
                    (ConsoleSuggester.Score(item.Detail ?? string.Empty, typed) ?? -1) - 300)))
                .Where(row => row.Rank >= 0)
                .OrderByDescending(row => row.Rank).ThenBy(row => row.Order).Take(MostShown)
                .Select(row => row.Item)).ToArray();

        if (items.Length == 0)
        {
            ClosePopup();

            return;
        }

        if (_popup is null)
        {
            _popup = new SuggestionPopup(Theme, Pick, Key)
            {
                Anchor = Bounds,
                Placement = PopupPlacement.Below,
            };

            // The popup can close itself on an outside press; clearing the field here lets the
            // next Open build and show a fresh one instead of updating a closed one.
            _popup.Closed += _ =>
            {
                _popup = null;
                _closedOnArrow = ArrowRect.Contains(Root?.PointerPosition ?? default);
            };
            root.ShowPopup(_popup);
        }

        // Re-anchored on every open because the field may have moved since the popup was first
        // shown.
        _popup.Anchor = Bounds;
        _popup.Show(items, Text);
    }

    /// <summary>Sets the text and commits it at once -- a suggestion is, by definition, a value you meant:
    /// no reason to make anyone press Enter a second time. Goes through <see cref="TextField.Accept"/>
    /// rather than assigning <see cref="Text"/>, so a pick takes the same commit path as a typed edit.</summary>
    public void Pick(string value)
    {
        _picking = true;

        try
        {
            // The flag is reset in finally so a throwing Accept cannot leave the field ignoring
            // every later edit and commit.
            _text.Accept(value);
        }
        finally
        {
            _picking = false;
        }

        // Committed fires here exactly once, because the text's own Committed handler returned
        // early while the flag was set.
        ClosePopup();
        Committed?.Invoke(value);
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
        new(float.IsFinite(available.X) ? available.X : Theme.Px(180f), Theme.ControlHeight);

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect) =>
        _text.Place(context, contentRect with { Width = contentRect.Width - ArrowWidth + Theme.Px(1f) });

    /// <summary>Only handles the arrow: a left press there toggles the popup, opening it unfiltered with
    /// the text focused. Every other press is left to the text.</summary>
    protected internal override bool OnPointerDown(in PointerEvent e)
    {
        var closedOnArrow = _closedOnArrow;
        _closedOnArrow = false;

        if (e.Button != PointerButton.Left || !ArrowRect.Contains(e.Position)) return false;

        if (closedOnArrow) return true;

        if (_popup is not null)
        {
            ClosePopup();
        }
        else
        {
            _text.Focus();
            Open(string.Empty);
        }

        return true;
    }

    protected internal override bool OnKeyDown(in KeyEvent e) => Key(e);

    /// <summary>Arrows, Enter, Tab and Escape work the list; while the popup is open everything else goes
    /// to the text, because filtering <i>is</i> editing the text.</summary>
    private bool Key(KeyEvent e)
    {
        if (ListKey(e)) return true;

        // With the popup closed, unhandled keys return false; the text gets them as a focused
        // child, not through this path.
        return _popup is not null && _text.OnKeyDown(e);
    }

    private bool ListKey(KeyEvent e)
    {
        switch (e.Key)
        {
            case KeyCode.Down or KeyCode.Up:
                if (_popup is null)
                {
                    // Plain Down or Alt+Down opens the list unfiltered; Up and other modified
                    // Downs do nothing while it is closed.
                    if (e.Key == KeyCode.Down && (e.Alt || e.Modifiers == KeyModifiers.None))
                    {
                        Open(string.Empty);
                        return true;
                    }

                    return false;
                }

                _popup.Move(e.Key == KeyCode.Down ? 1 : -1);

                return true;

            case KeyCode.Return or KeyCode.NumpadEnter or KeyCode.Tab:
                // Enter or Tab with nothing highlighted is not consumed, so the text's own commit
                // or focus move still runs.
                if (_popup?.Highlighted is { } highlighted)
                {
                    Pick(highlighted.Value);
                    return true;
                }

                return false;

            case KeyCode.Escape:
                if (_popup is not null)
                {
                    ClosePopup();

                    return true;
                }

                return false;

            default:
                return false;
        }
    }

    protected override void OnDraw(UiPainter painter)
    {
        // A right-aligned arrow: the accent border while the text is focused or the popup's open, the
        // hover fill only under the pointer, and the chevron flips once the popup is open.
        var arrow = ArrowRect;
        var border = _text.IsFocused || _popup is not null ? Theme.Accent
            : IsPointerOver ? Theme.BorderStrong
            : Theme.Border;

        // Hover fill needs the pointer both over the field and inside the arrow rect, not merely
        // somewhere over the field.
        EditorDraw.Frame(painter, Theme, arrow, IsPointerOver && arrow.Contains(Root?.PointerPosition ?? default) ? Theme.Hover : Theme.Button, border);
        painter.DrawChevron(arrow.Center, Theme.Px(3.5f), _popup is null ? UiDirection.Down : UiDirection.Up, Theme.Hairline * 1.5f, Theme.TextMuted);
    }

    private void ClosePopup()
    {
        // Close may raise Closed, which already nulls the field; the explicit null also covers a
        // popup that doesn't.
        _popup?.Close();
        _popup = null;
        _closedOnArrow = false;
    }

    /// <summary>The suggestion list itself.</summary>
    private sealed class SuggestionPopup : Popup
    {
        private readonly Action<string> _pick;
        private readonly Func<KeyEvent, bool> _key;

        private const int VisibleRows = 12;

        private ComboItem[] _items;
        private int _highlight;
        private int _top;

        public SuggestionPopup(EditorTheme theme, Action<string> pick, Func<KeyEvent, bool> key) : base(theme)
        {
            _pick = pick;
            _key = key;
            _items = [];
            _highlight = -1;
        }

        /// <summary>Keys go back to the field, which decides what the list does with them.</summary>
        protected internal override bool OnKeyDown(in KeyEvent e) => _key(e);

        public IReadOnlyList<ComboItem> Items => _items;

        /// <summary>
        /// Null while no row is highlighted: the list is empty, or the text names none of its rows.
        /// </summary>
        public ComboItem? Highlighted => _highlight >= 0 && _highlight < _items.Length ? _items[_highlight] : null;

        /// <summary>A press outside that closes the list still reaches whatever it lands on, so clicking
        /// back into the field's text both closes the list and places the caret.</summary>
        public override bool SwallowsDismissingPress => false;

        private float Row => Theme.RowHeight;

        public void Show(ComboItem[] items, string current)
        {
            _items = items;

            // Highlight the current entry if it's there, matched case-insensitively; otherwise none, so
            // Enter or Tab commits the typed text.
            _highlight = IndexOf(items, current);
            // Centres the highlight where possible, e.g. 30 items with highlight 20 gives top 14,
            // clamped to 0..18.
            _top = Math.Clamp(_highlight - VisibleRows / 2, 0, Math.Max(0, items.Length - VisibleRows));
        }

        public void Move(int by)
        {
            if (_items.Length == 0) return;

            _highlight = Math.Clamp(_highlight + by, 0, _items.Length - 1);

            // Only scrolls as far as needed to keep the highlight on screen.
            _top = Math.Clamp(_top, Math.Max(0, _highlight - VisibleRows + 1), _highlight);
        }

        protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
            new(
                MathF.Max(Anchor.Width, Theme.Px(220f)),
                MathF.Min(VisibleRows, _items.Length) * Row + Theme.Px(6f));

        protected internal override bool OnPointerDown(in PointerEvent e)
        {
            // Row index from the pointer's y, minus the 3 px top padding, plus the scroll offset;
            // the same formula is used for move.
            var row = (int)MathF.Floor((e.Position.Y - Bounds.Y - Theme.Px(3f)) / Row) + _top;

            // The press is taken either way; only an actual left press on a row picks.
            if (e.Button == PointerButton.Left && row >= 0 && row < _items.Length)
            {
                _pick(_items[row].Value);
            }

            // The press is always taken so it never falls through to what lies under the popup.
            return true;
        }

        protected internal override void OnPointerMove(in PointerEvent e)
        {
            var row = (int)MathF.Floor((e.Position.Y - Bounds.Y - Theme.Px(3f)) / Row) + _top;

            if (row >= 0 && row < _items.Length)
            {
                _highlight = row;
            }
        }

        protected internal override bool OnWheel(UiVec2 position, float notches, KeyModifiers modifiers)
        {
            // One wheel notch scrolls three rows; the highlight is left where it was.
            _top = Math.Clamp(_top - (int)MathF.Round(notches * 3f), 0, Math.Max(0, _items.Length - VisibleRows));

            return true;
        }

        /// <summary>Each row shows its value, then its detail muted to the right of it: DrawText has no
        /// per-run color, so each column gets its own pass.</summary>
        protected override void OnDraw(UiPainter painter)
        {
            base.OnDraw(painter);

            painter.PushClip(Bounds);
            var y = Bounds.Y + Theme.Px(3f);

            for (var index = _top; index < _items.Length && index < _top + VisibleRows; index++)
            {
                var row = new UiRect(Bounds.X + Theme.Px(3f), y, Bounds.Width - Theme.Px(6f), Row);

                if (index == _highlight)
                    EditorDraw.Fill(painter, Theme, row, Theme.Selection, radius: Theme.Px(3f));

                var item = _items[index];
                var valueWidth = Theme.Font.MeasureWidth(item.Value.AsSpan(), Theme.TextSize);

                EditorDraw.Label(painter, Theme, item.Value, row with
                {
                    X = row.X + Theme.Px(6f),
                    Width = MathF.Min(valueWidth + 2f, row.Width * 0.6f),
                }, Theme.Text);

                if (item.Detail is { Length: > 0 } detail)
                {
                    // Detail starts 8 px past the value's end, which is itself capped at 60% of
                    // the row, so a long value cannot push the detail off.
                    var detailLeft = row.X + Theme.Px(14f) + MathF.Min(valueWidth, row.Width * 0.6f);

                    EditorDraw.Label(painter, Theme, detail, UiRect.FromEdges(detailLeft, row.Y, row.Right - Theme.Px(6f), row.Bottom), Theme.TextMuted);
                }

                y += Row;
            }

            // A thin scrollbar when the list is longer than it shows.
            if (_items.Length > VisibleRows)
            {
                var track = Bounds.Height - Theme.Px(6f);
                // Thumb size is proportional to the visible share, but never under 16 px; the
                // divisor is kept at least 1 only as a guard.
                var thumb = MathF.Max(Theme.Px(16f), track * VisibleRows / _items.Length);
                var thumbY = Bounds.Y + Theme.Px(3f) + (track - thumb) * _top / Math.Max(1, _items.Length - VisibleRows);

                painter.FillRect(new UiRect(Bounds.Right - Theme.Px(5f), thumbY, Theme.Px(3f), thumb), Theme.BorderStrong);
            }

            painter.PopClip();
        }

        private static int IndexOf(ComboItem[] items, string value)
        {
            for (var index = 0; index < items.Length; index++)
            {
                if (items[index].Value.Equals(value, StringComparison.OrdinalIgnoreCase)) return index;
            }

            return -1;
        }
    }
}
