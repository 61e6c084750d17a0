using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Focus;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Widgets;

/// <summary>
/// The top bar's «MENU» / «GAME»: a small push button that opens its items as a list below it, sliding in
/// over ~160 ms while its backdrop blurs behind it. Picking an item raises <see cref="ItemSelected"/> and
/// closes it; so does a click elsewhere or <see cref="Close"/>.
/// </summary>
public class DropdownButton : Button
{
    private readonly List<string> _items;
    private UiRect _listBounds;
    // Arranged in code: each row's height (it grows with a detail line), the gap between rows, and the
    // list's inner padding around them.
    private float _rowHeight, _rowGap, _listPad;
    private int _highlighted;
    private readonly Tween _open = new(0.0f, 0.16f, Ease.OutCubic);

    public DropdownButton(UiTheme theme, string text, IEnumerable<string> items) : base(theme, text)
    {
        ArgumentNullException.ThrowIfNull(items);
        _items = items.ToList();
    }

    /// <summary>Index of the highlighted (current) item.</summary>
    public int CurrentIndex { get; set; } = -1;

    /// <summary>The list's width — never narrower than the button; unset, the list copies the button's width.</summary>
    public float ListWidth { get; set; } = 360f;

    public UiVec2 ListOffset { get; set; } = new(-12, 18);
    /// <summary>Each item's detail line (grey, below the item noun) — when set, rows grow to fit.</summary>
    public Func<int, string?>? ItemDetail { get; set; }

    /// <summary>Raised after an item is chosen (index in the list).</summary>
    public event Action<int>? ItemSelected;

    public IReadOnlyList<string> Items => _items;

    /// <summary>When set, a disabled item is drawn dimmed and can't be chosen.</summary>
    public Func<int, bool>? ItemEnabled { get; set; }

    /// <summary>True while the list is open.</summary>
    public bool IsOpen { get; private set; }
    public NineSlice? Shadow { get; set; }
    public void Close()
    {
        if (!IsOpen)
            return;

        IsOpen = false;
        _open.Retarget(0);
    }

    /// <summary>The button, plus the list while it's open — so a tap on an item counts as on the widget.</summary>
    public override UiRect PointerBounds => IsOpen && !_listBounds.IsEmpty ? Union(base.PointerBounds, _listBounds) : base.PointerBounds;

    public override void ActivateAt(UiVec2 point)
    {
        if (!IsOpen)
        {
            Open();
            RaiseActivated();
            return;
        }

        // A click outside every row, including the button itself, closes the open list.
        int hit = IndexAt(point);
        if (hit >= 0)
            Choose(hit);
        else
            Close();
    }

    public override void PointerMoved(UiVec2 point)
    {
        if (IsOpen)
        {
            int hit = IndexAt(point);
            if (hit >= 0)
                _highlighted = hit;
        }
    }

    public override bool HandleNavigate(NavDirection direction)
    {
        // When closed, every direction is passed on so ordinary focus navigation works.
        if (!IsOpen || _items.Count == 0)
            return false;

        switch (direction)
        {
            case NavDirection.Up:
                // Up/down wrap round the list; adding Count first keeps -1 from going negative.
                _highlighted = (_highlighted - 1 + _items.Count) % _items.Count;
                return true;
            case NavDirection.Down:
                _highlighted = (_highlighted + 1) % _items.Count;
                return true;
            default:
                // Left/right are swallowed while the list is open, so focus can't leave a widget
                // whose overlay is showing.
                return true;
        }
    }

    protected override void OnActivate()
    {
        if (IsOpen)
            Choose(_highlighted);
        else
            Open();
    }

    protected override void OnPointerOverChanged(bool over)
    {
        // When the pointer leaves, the highlight goes back to the current item, or to the first
        // when none is current.
        if (!over)
            _highlighted = Math.Max(0, CurrentIndex);
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        base.OnUpdate(elapsedSeconds);
        _open.Update(elapsedSeconds);
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        _rowHeight = context.Px(ItemDetail is null ? 48f : 64f);
        _rowGap = context.Px(4);
        _listPad = context.Px(8); // the list's inner padding — see OnDrawOverlay
        float pad = _listPad;
        // A ListWidth of 0 or less copies the button's width. Either way the list is widened to at
        // least the button.
        float width = ListWidth > 0f ? context.Px(ListWidth) : contentRect.Width;
        width = MathF.Max(width, contentRect.Width); // never narrower than the button

        _listBounds = _items.Count == 0
            ? UiRect.Empty
            : new(
                contentRect.X + context.Px(ListOffset.X),
                contentRect.Bottom + context.Px(ListOffset.Y),
                width,
                _rowHeight * _items.Count + context.Px(4) * (_items.Count - 1) + pad * 2f
            );
    }

    protected override void OnDrawOverlay(UiPainter painter)
    {
        float appear = _open.Value;
        // Skips drawing once the close tween has almost reached zero. IsOpen is already false by
        // then, but the fade still draws until here.
        if (appear <= 0.002f || _listBounds.IsEmpty)
            return;

        // A small downward slide as the list opens, along with a fade.
        LayoutContext context = painter.Context;
        float slide = context.Px(8) * (1.0f - appear), padX = context.Px(8), gap = context.Px(4);
        // Only the drawing slides. Hit-testing uses the unslid _listBounds, so a click during the
        // slide can land up to 8 px off.
        UiRect bounds = new(_listBounds.X, _listBounds.Y - slide, _listBounds.Width, _listBounds.Height);
        // Every path after this push reaches PopOpacity at the end, so no early return may be
        // added inside.
        painter.PushOpacity(appear);
        if (Shadow is { } shadow && shadow.IsValid)
            painter.DrawShadow(bounds, shadow, UiPalette.InkAt(0.6f), context.Px(40f), new(0f, context.Px(20f)));
        painter.DrawBackdrop(bounds, context.Px(Theme.GlassBlur), Theme.SurfaceRaised);
        painter.StrokeRect(bounds, context.Px(1), UiPalette.White(0.10f));

        float nounSize = context.Px(22), detailSize = context.Px(11);
        for (int index = 0; index < _items.Count; index++)
        {
            UiRect row = new(bounds.X + padX, bounds.Y + padX + index * (_rowHeight + gap), bounds.Width - padX * 2f, _rowHeight);
            bool enabled = ItemEnabled?.Invoke(index) ?? true;
            bool current = index == CurrentIndex;
            if (current)
            {
                painter.FillRect(row, Theme.Selection);
                painter.FillRect(new(row.X, row.Y, context.Px(3), row.Height), Theme.Accent);
            }
            else if (enabled && index == _highlighted)
            {
                painter.FillRect(row, UiPalette.White(0.06f)); // the tracked focus, marked softly
            }

            Bgra32 noun = !enabled ? Theme.TextDisabled : (current || index == _highlighted) ? Theme.TextBright : Theme.TextSecondary;
            string label = _items[index].ToUpperInvariant();
            string? detail = ItemDetail?.Invoke(index);
            float x = row.X + context.Px(16);
            // The noun's cap block centred on the row, or — with a detail beneath it — the two lines'
            // combined extents centred.
            if (detail is null)
            {
                painter.DrawLabel(Theme.Display, label, new(x, UiRowStyle.CapsCenterY(Theme.Display, nounSize, row)), nounSize, noun, 0.14f);
            }
            else
            {
                // Noun above, mono detail right under it, the pair (plus a fixed gap) centred in the row.
                // The noun's caps block sits below its ascent, so the draw position steps back up by the
                // difference.
                float detailGap = context.Px(4);
                // The noun's cap height is taken as 0.7 of its size. For 22 px caps with 4 px gap
                // and detail line height h, the pair is 15.4 + 4 + h tall.
                float pairHeight = nounSize * 0.7f + detailGap + Theme.Mono.LineHeight(detailSize);
                float pairTop = row.Y + (row.Height - pairHeight) * 0.5f;
                painter.DrawLabel(
                    Theme.Display,
                    label,
                    new(x, pairTop - (Theme.Display.Ascent(nounSize) - nounSize * 0.7f)),
                    nounSize,
                    noun,
                    0.14f
                );
                painter.DrawLabel(
                    Theme.Mono,
                    detail,
                    new(x, pairTop + nounSize * 0.7f + detailGap),
                    detailSize,
                    enabled ? Theme.TextMuted : Theme.TextDisabled,
                    0.2f
                );
            }

            // The state tag at the right: ACTIVE on a filled accent tag, or UNAVAILABLE on an outlined one.
            string? tag = current ? "ACTIVE" : !enabled ? "UNAVAILABLE" : null;
            if (tag is not null)
            {
                float tagSize = context.Px(10), tagWidth = UiPainter.MeasureLabel(Theme.Mono, tag, tagSize, 0.2f) + context.Px(14), tagHeight = Theme.Mono.LineHeight(tagSize) + context.Px(6);
                UiRect tagBox = new(row.Right - context.Px(16) - tagWidth, row.Y + (row.Height - tagHeight) * 0.5f, tagWidth, tagHeight);
                if (current)
                    painter.FillRect(tagBox, Theme.Accent);
                else
                    painter.StrokeRect(tagBox, context.Px(1), UiPalette.White(0.12f));

                painter.DrawLabel(
                    Theme.Mono,
                    tag,
                    new(tagBox.X + context.Px(7), UiRowStyle.CenterY(Theme.Mono, tagSize, tagBox)),
                    tagSize,
                    current ? Theme.OnAccent : Theme.TextDisabled,
                    0.2f
                );
            }
        }

        painter.PopOpacity();
    }

    private void Open()
    {
        if (_items.Count == 0)
            return;

        IsOpen = true;
        _highlighted = Math.Max(0, CurrentIndex);
        _open.Retarget(1);
    }

    private void Choose(int index)
    {
        // An index outside the list, such as the -1 from nothing highlighted, just closes the
        // list.
        if (index < 0 || index >= _items.Count)
        {
            Close();
            return;
        }

        // A disabled item leaves the list open and the current index unchanged.
        if (ItemEnabled is not null && !ItemEnabled(index))
            return;

        // The list is closed and CurrentIndex updated before the event, so handlers see the new
        // state and may reopen it.
        Close();
        CurrentIndex = index;
        ItemSelected?.Invoke(index);
    }

    private int IndexAt(UiVec2 point)
    {
        if (!IsOpen || _listBounds.IsEmpty || _rowHeight <= 0 || !_listBounds.Contains(point))
            return -1;

        float step = _rowHeight + _rowGap, y = point.Y - _listBounds.Y - _listPad;
        // The gap below each row counts as part of that row. A y inside the top padding is
        // negative and hits nothing.
        int index = y < 0 ? -1 : (int)(y / step);
        return index < 0 || index >= _items.Count ? -1 : index;
    }

    /// <summary>
    /// An empty base rectangle is dropped rather than pulling the union towards its origin.
    /// </summary>
    private static UiRect Union(UiRect a, UiRect b) => a.IsEmpty ? b : UiRect.FromEdges(
            MathF.Min(a.X, b.X),
            MathF.Min(a.Y, b.Y),
            MathF.Max(a.Right, b.Right),
            MathF.Max(a.Bottom, b.Bottom)
        );
}
