/*
 * Shows items from a TileSource as a scrolling grid of fixed-size tiles, each with a thumbnail or
 * icon, a fitted label and an optional detail line. ArrangeContent takes the item list from the
 * source and sizes the scroll model. Drawing, hit testing, keyboard moves and Reveal all derive
 * positions from TileRect, Columns and the row pitch, so they agree with each other. Pointer
 * handling drives the shared Selection with plain, ctrl-toggle and shift-range clicks, keeps an
 * anchor index for ranges, and starts a drag once a pressed tile moves more than 6 DIPs.
 * Ctrl-wheel resizes tiles and a plain wheel scrolls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Collections;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.Input;
using FentaTec.Core.Graphics;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>A rendered grid of items the user may pick. Search is the caller's business — re-assign
/// <see cref="TileSource{T}.Items"/> and call <see cref="EditorElement.Invalidate"/>.</summary>
public sealed class TileView<T> : EditorElement where T : class
{
    /// <summary>
    /// This is the range ctrl-wheel keeps TileSize within; a direct assignment to TileSize is not
    /// held to it.
    /// </summary>
    const float MinTile = 56f, MaxTile = 192f;

    readonly TileSource<T> _source;
    readonly ScrollModel _scroll = new();
    /// <summary>
    /// A snapshot of the source's items taken at each arrange. Every index in this class refers to
    /// this list, so it can lag a change in the source until the next arrange.
    /// </summary>
    IReadOnlyList<T> _items = [];
    T? _pressed;
    /// <summary>
    /// The index that shift-click ranges start from. It is -1 until a plain click, a ctrl click or
    /// a key move sets it.
    /// </summary>
    int _anchor = -1;
    /// <summary>
    /// The press position, used for the drag threshold in OnPointerMove.
    /// </summary>
    UiVec2 _pressPoint;

    public TileView(EditorTheme theme, TileSource<T> source, Selection<T> selection) : base(theme)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        Selection = selection ?? throw new ArgumentNullException(nameof(selection));
    }

    /// <summary>The tile edge, in DIPs; ctrl-wheel over the view adjusts it.</summary>
    public float TileSize { get; set; } = 96f;

    public string EmptyText { get; set; } = "Nothing here";

    public Selection<T> Selection { get; }

    public override bool Focusable => true;

    /// <summary>The items currently on show, in display order.</summary>
    public IReadOnlyList<T> Shown => _items;

    public event Action<T>? ItemActivated;

    public event Action<T, UiVec2>? ContextRequested;

    float Tile => Theme.Px(TileSize);

    /// <summary>
    /// The height adds room for two small text lines (label and detail) and an 8 DIP margin below
    /// the square artwork.
    /// </summary>
    float TileHeight => Tile + Theme.SmallFont.LineHeight(Theme.SmallTextSize) * 2 + Theme.Px(8);

    float Gap => Theme.Px(6);

    /// <summary>
    /// Columns that fit after reserving a leading gap and 10 DIPs, never fewer than 1. For example,
    /// at scale 1 with width 610, tile 96 and gap 6: (610 - 6 - 10) / 102 = 5.8, so 5 columns.
    /// </summary>
    int Columns => Math.Max(1, (int)((Bounds.Width - Gap - Theme.Px(10)) / (Tile + Gap)));

    public void Reveal(T item)
    {
        int index = IndexOf(item);
        // The row index times the row pitch gives the row's top in content coordinates, which the
        // scroll model brings into view.
        if (index >= 0) _scroll.Reveal(index / Columns * (TileHeight + Gap), TileHeight + Gap);
    }

    public void ScrollToTop() => _scroll.Offset = 0;

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
        new(float.IsFinite(available.X) ? available.X : Theme.Px(400), float.IsFinite(available.Y) ? available.Y : Theme.Px(300));

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        _items = _source.Items();
        // Ceiling division: 11 items in 5 columns make 3 rows.
        int rows = (_items.Count + Columns - 1) / Columns;
        // The content height is one row pitch per row plus the leading gap at the top.
        _scroll.Measure(rows * (TileHeight + Gap) + Gap, contentRect.Height);
    }

    protected internal override bool OnPointerDown(in PointerEvent e)
    {
        // A left press on the scrollbar is taken by the scroll model before any tile hit test.
        if (e.Button == MouseButton.Left && _scroll.TryGrab(Theme, Bounds, e.Position)) return true;
        int index = IndexAt(e.Position);
        T? item = index >= 0 ? _items[index] : null;
        if (e.Button == MouseButton.Right)
        {
            if (item is not null && !Selection.Contains(item)) Selection.Set(item);
            // This is also raised over empty space, with a null item.
            ContextRequested?.Invoke(item!, e.Position);
            return false;
        }
        if (e.Button != MouseButton.Left) return false;
        // A left press on empty space clears the selection unless ctrl or shift is held.
        if (item is null) { if (!e.Control && !e.Shift) Selection.Clear(); return true; }
        // A double click activates the item without touching the selection or the anchor.
        if (e.ClickCount == 2) { ItemActivated?.Invoke(item); return true; }
        // The range covers every item from the anchor to the clicked index inclusive, and the
        // anchor stays put. An anchor past the end of a shrunken list falls through to the ctrl or
        // plain branches.
        if (e.Shift && _anchor >= 0 && _anchor < _items.Count)
        {
            int from = Math.Min(_anchor, index), to = Math.Max(_anchor, index);
            Selection.Set(_items.Skip(from).Take(to - from + 1));
        }
        else if (e.Control) { Selection.Toggle(item); _anchor = index; }
        else
        {
            // Pressing an already selected item keeps a multi-selection so it can be dragged;
            // OnPointerUp narrows it to this item if no drag began.
            if (!Selection.Contains(item)) Selection.Set(item);
            _anchor = index;
        }
        _pressed = item;
        _pressPoint = e.Position;
        return true;
    }

    protected internal override void OnPointerMove(in PointerEvent e)
    {
        if (_scroll.FollowGrab(Theme, Bounds, e.Position)) return;
        T? item = _pressed;
        // Only a captured press that moves more than 6 DIPs from its start becomes a drag.
        // Clearing _pressed makes this happen once per press and stops OnPointerUp from narrowing
        // the selection.
        if (item is null || !IsCapturing || UiVec2.Distance(e.Position, _pressPoint) <= Theme.Px(6)) return;
        _pressed = null;
        // No drag starts when the source has no Drag callback or when the callback returns null.
        DragDropData? payload = _source.Drag?.Invoke(item);
        if (payload is not null) Root?.BeginDragDrop(payload);
    }

    protected internal override void OnPointerUp(in PointerEvent e)
    {
        _scroll.ReleaseGrab();
        T? item = _pressed;
        // Releasing a plain click on one of several selected items leaves only that item selected.
        if (item is not null && !e.Control && !e.Shift && Selection.Count > 1) Selection.Set(item);
        _pressed = null;
    }

    protected internal override bool OnWheel(UiVec2 position, float notches, KeyModifiers modifiers)
    {
        if ((modifiers & KeyModifiers.Control) != 0)
        {
            // Each notch changes the size by 12 DIPs; for example, 96 plus two notches gives 120.
            TileSize = Math.Clamp(TileSize + notches * 12, MinTile, MaxTile);
            return true;
        }
        return _scroll.Wheel(notches, TileHeight);
    }

    protected internal override bool OnKeyDown(in KeyEvent e)
    {
        if (_items.Count == 0) return false;
        // Moves start from the primary selected item. With none, current is -1, and after clamping
        // every move key lands on the first item.
        int current = Selection.Primary is { } primary ? IndexOf(primary) : -1;
        // int.MinValue marks keys that are not moves.
        int next = e.Key switch
        {
            KeyCode.Left => current - 1, KeyCode.Right => current + 1,
            KeyCode.Up => current - Columns, KeyCode.Down => current < 0 ? 0 : current + Columns,
            KeyCode.Home => 0, KeyCode.End => _items.Count - 1,
            _ => int.MinValue,
        };
        // Enter is checked before the move test because it maps to int.MinValue. With no primary
        // item it falls through and returns false.
        if (e.Key is KeyCode.Enter or KeyCode.KpEnter && current >= 0) { ItemActivated?.Invoke(_items[current]); return true; }
        if (next == int.MinValue) return false;
        // Clamping stops at the grid ends instead of wrapping: Right on the last item stays there,
        // and Down from the last row goes to the last item.
        next = Math.Clamp(next, 0, _items.Count - 1);
        Selection.Set(_items[next]);
        _anchor = next;
        Reveal(_items[next]);
        return true;
    }

    protected override void OnDraw(UiPainter painter)
    {
        painter.FillRect(Bounds, Theme.Panel);
        if (_items.Count == 0)
        {
            float emptyW = Theme.Font.MeasureWidth(EmptyText, Theme.TextSize);
            EditorDraw.Label(painter, Theme, EmptyText,
                new UiRect(Bounds.Center.X - emptyW * 0.5f, Bounds.Y + Theme.Px(24), emptyW + 1, Theme.RowHeight), Theme.TextDisabled, false);
            return;
        }

        painter.PushClip(Bounds);
        int columns = Columns;
        float rowHeight = TileHeight + Gap;
        // Only rows in view are drawn. For example, offset 250, row pitch 150 and height 400 give
        // rows 1 to 4.
        int first = Math.Max(0, (int)(_scroll.Offset / rowHeight)), last = (int)((_scroll.Offset + Bounds.Height) / rowHeight);
        // The hover highlight is suppressed while a drag is in progress.
        int hoveredIndex = IsPointerOver && Root?.Dragging is null ? IndexAt(Root?.PointerPosition ?? default) : -1;
        bool focused = IsFocusWithin;
        for (int index = first * columns; index < Math.Min(_items.Count, (last + 1) * columns); index++)
            DrawTile(painter, index, index == hoveredIndex, focused);
        painter.PopClip();
    }

    protected override void OnDrawOverlay(UiPainter painter) =>
        _scroll.DrawVertical(painter, Theme, Bounds, IsPointerOver ? Root?.PointerPosition : null);

    UiRect TileRect(int index)
    {
        int columns = Columns;
        float x = Bounds.X + Gap + index % columns * (Tile + Gap);
        // The index is split into a column and a row, offset by the leading gap and shifted up by
        // the scroll offset, so the rects are in view coordinates.
        float y = Bounds.Y + Gap + index / columns * (TileHeight + Gap) - _scroll.Offset;
        return new UiRect(x, y, Tile, TileHeight);
    }

    int IndexAt(UiVec2 point)
    {
        if (!Bounds.Contains(point)) return -1;
        for (int index = 0; index < _items.Count; index++)
        {
            UiRect rect = TileRect(index);
            // Tiles come in row order, so once a tile starts below the point, no later tile can
            // contain it.
            if (rect.Y > point.Y) break;
            if (rect.Contains(point)) return index;
        }
        return -1;
    }

    /// <summary>
    /// This matches by reference, not Equals, so an equal but distinct instance is not found.
    /// </summary>
    int IndexOf(T item)
    {
        for (int index = 0; index < _items.Count; index++)
            if (ReferenceEquals(_items[index], item)) return index;
        return -1;
    }

    void DrawTile(UiPainter painter, int index, bool hovered, bool active)
    {
        T item = _items[index];
        UiRect rect = TileRect(index);
        bool selected = Selection.Contains(item);
        if (selected) EditorDraw.Fill(painter, Theme, rect, active ? Theme.Selection : Theme.SelectionInactive);
        else if (hovered) EditorDraw.Fill(painter, Theme, rect, Theme.Hover);

        // The artwork is a square inset 4 DIPs from the tile, with its side taken from the tile
        // width.
        UiRect artwork = new(rect.X + Theme.Px(4), rect.Y + Theme.Px(4), rect.Width - Theme.Px(8), rect.Width - Theme.Px(8));
        if (_source.Thumbnail?.Invoke(item) is var (bitmap, width, height))
        {
            EditorDraw.Fill(painter, Theme, artwork, Theme.Input);
            // The bitmap is fitted inside the square keeping its aspect ratio. For example,
            // 200x100 into 88 gives scale 0.44, an 88x44 sprite centred vertically.
            float scale = MathF.Min(artwork.Width / width, artwork.Height / height);
            float w = MathF.Round(width * scale), h = MathF.Round(height * scale);
            painter.DrawSprite(bitmap, new UiRect(MathF.Round(artwork.Center.X - w * 0.5f), MathF.Round(artwork.Center.Y - h * 0.5f), w, h), new UiRect(0, 0, 1, 1), Bgra32.White, UiBlend.Alpha);
        }
        else
        {
            // Without a thumbnail, the tile falls back to the source icon or a folder icon, drawn
            // at 42% of the artwork width.
            KitIcon icon = _source.Icon?.Invoke(item) ?? KitIcon.Folder;
            float iconSize = MathF.Round(artwork.Width * 0.42f);
            // The icon uses the accent colour on a selected tile while focus is within the view;
            // otherwise it uses the source tint, or muted text when there is none.
            EditorDraw.Icon(painter, Theme, icon, artwork, selected && active ? Theme.Accent : _source.IconTint?.Invoke(item) ?? Theme.TextMuted, iconSize);
        }

        float lineHeight = Theme.SmallFont.LineHeight(Theme.SmallTextSize);
        float textW = rect.Width - Theme.Px(6);
        // The label and the detail are fitted to the tile width less 6 DIPs, then centred.
        string label = EditorDraw.Fit(Theme.SmallFont, _source.Label(item), Theme.SmallTextSize, textW);
        float labelW = Theme.SmallFont.MeasureWidth(label, Theme.SmallTextSize);
        painter.DrawText(Theme.SmallFont, label, new UiVec2(MathF.Round(rect.Center.X - labelW * 0.5f), MathF.Round(artwork.Bottom + Theme.Px(3))), Theme.SmallTextSize, Theme.Text);
        // The detail is drawn only when non-empty, on the line under the label.
        if (_source.Detail?.Invoke(item) is { Length: > 0 } detail)
        {
            string shown = EditorDraw.Fit(Theme.SmallFont, detail, Theme.SmallTextSize, textW);
            float detailW = Theme.SmallFont.MeasureWidth(shown, Theme.SmallTextSize);
            painter.DrawText(Theme.SmallFont, shown, new UiVec2(MathF.Round(rect.Center.X - detailW * 0.5f), MathF.Round(artwork.Bottom + Theme.Px(3) + lineHeight)), Theme.SmallTextSize, Theme.TextDisabled);
        }
    }
}
