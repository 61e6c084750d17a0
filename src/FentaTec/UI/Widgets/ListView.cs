using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Focus;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Widgets;

/// <summary>
/// A single-selection list: at most <see cref="VisibleRows"/> rows show at a time, the view
/// scrolls so the selection stays in range, and the selection slides between rows. Input drives
/// only the selection.
/// </summary>
public class ListView : Control
{
    private readonly List<string> _items;
    /// <summary>
    /// Stays 0 when the list is empty; every path that writes it clamps it into range.
    /// </summary>
    private int _selected;
    private readonly Spring _scroll = new(0f, 0.12f);
    private readonly Spring _highlight = new(0f, 0.1f);
    private int _hovered = -1;

    public ListView(UiTheme theme, IEnumerable<string> items = null)
        : base(theme)
        => _items = items == null ? [] : [.. items];

    /// <summary>Design units per row.</summary>
    public float RowHeight { get; set; } = 34f;

    public int VisibleRows { get; set; } = 8;

    /// <summary>Raised on <see cref="UiElement.Activate"/> with the selected index.</summary>
    public event Action<int> ItemActivated;

    /// <summary>Raised only when the selection actually moves; never at creation.</summary>
    public event Action<int> SelectionChanged;

    public IReadOnlyList<string> Items => _items;

    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // An empty list pins the selection to 0 without raising SelectionChanged.
            if (_items.Count == 0)
            {
                _selected = 0;
                return;
            }
            int clamped = Math.Clamp(value, 0, _items.Count - 1);
            // Clamping happens before comparison, so setting past either end on the first or last
            // row raises nothing.
            if (clamped == _selected)
            {
                return;
            }
            _selected = clamped;
            SelectionChanged?.Invoke(_selected);
        }
    }

    /// <summary>
    /// Replaces the rows without raising <see cref="SelectionChanged"/> — repopulating keeps
    /// the selection if it still fits, and clamps it down otherwise.
    /// </summary>
    public void SetItems(IEnumerable<string> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        _items.Clear();
        _items.AddRange(items);
        _selected = _items.Count > 0 ? Math.Clamp(_selected, 0, _items.Count - 1) : 0;
    }

    public override bool HandleNavigate(NavDirection direction)
    {
        switch (direction)
        {
            case NavDirection.Up:
                // Returning false at the ends lets the caller move focus out of the list.
                if (_selected <= 0)
                {
                    return false;
                }
                SelectedIndex = _selected - 1;
                return true;
            case NavDirection.Down:
                if (_selected >= _items.Count - 1)
                {
                    return false;
                }
                SelectedIndex = _selected + 1;
                return true;
            default:
                return false;
        }
    }

    /// <summary>The row under <paramref name="point"/>, or <c>-1</c> outside the rows.</summary>
    public int IndexAt(UiVec2 point)
    {
        // Without a context, RowHeight is used as raw pixels.
        float row = Context?.Px(RowHeight) ?? RowHeight;
        if (row <= 0f || !Bounds.Contains(point))
        {
            return -1;
        }
        // The same clamp OnDraw applies, so hit testing matches the drawn rows; e.g. rows of 34 px
        // scrolled 50 px, a point 20 px below the top hits floor(70/34) = row 2.
        int index = (int)MathF.Floor((point.Y - Bounds.Y + Math.Clamp(_scroll.Value, 0f, MaxScrollPixels(row))) / row);
        return index >= 0 && index < _items.Count ? index : -1;
    }

    /// <summary>
    /// A pointer press selects the row under it, then <see cref="UiElement.Activate"/> runs
    /// the activation for the selection as it is after that.
    /// </summary>
    public override void ActivateAt(UiVec2 point)
    {
        int hit = IndexAt(point);
        if (hit >= 0)
        {
            SelectedIndex = hit;
        }
        // Activate runs even when the press misses every row, acting on the existing selection.
        Activate();
    }

    public override void PointerMoved(UiVec2 point) => _hovered = IndexAt(point);

    protected override void OnPointerOverChanged(bool over)
    {
        if (!over)
        {
            _hovered = -1;
        }
    }

    protected override void OnActivate()
    {
        if (_items.Count > 0)
        {
            // No event on an empty list, where index 0 names no item.
            ItemActivated?.Invoke(_selected);
        }
    }

    private float MaxScrollPixels(float rowHeight) => MathF.Max(0f, _items.Count * rowHeight - Bounds.Height);

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        // Always at least one row high, so an empty list still takes space; at most VisibleRows.
        float rows = Math.Min(VisibleRows, Math.Max(1, _items.Count));
        return new UiVec2(available.X, context.Px(RowHeight) * rows);
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        base.OnUpdate(elapsedSeconds);
        _scroll.Update(elapsedSeconds);
        _highlight.Update(elapsedSeconds);
    }

    protected override void OnDraw(UiPainter painter)
    {
        float row = painter.Context.Px(RowHeight);
        float textSize = painter.Context.Px(Theme.BodyTextSize);
        float selectedTop = _selected * row;
        float selectedBottom = selectedTop + row;

        // Keep the selected row inside the viewport: scroll only as far as it takes.
        float target = _scroll.Target;
        // Adjusts the scroll target here, during draw, because it needs pixel row heights and the
        // arranged bounds.
        if (selectedTop < target)
        {
            _scroll.Target = selectedTop;
        }
        else if (selectedBottom > target + Bounds.Height)
        {
            _scroll.Target = selectedBottom - Bounds.Height;
        }
        // Clamped after the nudge: a selection near the end cannot push the view past the last
        // row.
        _scroll.Target = Math.Clamp(_scroll.Target, 0f, MathF.Max(0f, _items.Count * row - Bounds.Height));
        float scrollY = Math.Clamp(_scroll.Value, 0f, MaxScrollPixels(row));
        // The band targets the selected row's content position; it is offset by scroll when drawn.
        _highlight.Target = selectedTop;

        painter.PushClip(Bounds);
        // The highlight band eases between rows; an accent rail marks its left edge.
        if (_items.Count > 0 && CanFocus)
        {
            float y = Bounds.Y + _highlight.Value - scrollY;
            // Unfocused, the band keeps at least half its theme alpha so the selection stays
            // visible.
            byte alpha = (byte)(Theme.Selection.A * MathF.Max(0.5f, Visual.Focus));
            painter.FillRect(new UiRect(Bounds.X, y, Bounds.Width, row), Theme.Selection.WithAlpha(alpha));
            painter.FillRect(new UiRect(Bounds.X, y, painter.Context.Px(3f), row), Theme.Accent.WithAlpha((byte)(255f * MathF.Max(0.5f, Visual.Focus))));
        }

        float inset = painter.Context.Px(10f);
        for (int i = 0; i < _items.Count; i++)
        {
            float rowTop = Bounds.Y + i * row - scrollY;
            float rowBottom = rowTop + row;
            // Rows wholly outside the viewport are skipped; partly visible ones draw and are
            // trimmed by the clip.
            if (rowBottom < Bounds.Y || rowTop > Bounds.Bottom)
            {
                continue;
            }

            bool selected = i == _selected;
            if (i == _hovered && !selected)
            {
                painter.FillRect(new UiRect(Bounds.X, rowTop, Bounds.Width, row), Theme.FocusFill.WithAlpha((byte)(Theme.FocusFill.A * 0.5f)));
            }
            Bgra32 text = !IsEnabled
                ? Theme.TextDisabled
                : selected
                    ? Interpolate.Lerp(Theme.Text, Theme.Accent, Visual.Focus)
                    : i == _hovered ? Theme.Text : Theme.TextMuted;
            // Centres one line of body text in the row; the name notwithstanding, this is the
            // text's top.
            float baseline = rowTop + ((row - Theme.Body.LineHeight(textSize)) * 0.5f);
            painter.DrawText(Theme.Body, _items[i].AsSpan(), new UiVec2(Bounds.X + inset, baseline), textSize, text);
        }
        painter.PopClip();
    }
}
