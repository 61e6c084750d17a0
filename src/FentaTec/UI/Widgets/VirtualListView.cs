using FentaTec.UI.Animation;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Widgets;

public class VirtualListView : UiElement, IWheelScrollable
{
    private readonly UiTheme _theme;
    private readonly Spring _scroll = new(0f, 0.12f);

    public VirtualListView(UiTheme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        _theme = theme;
    }

    public int RowCount { get; set; }

    /// <summary>Per-row draw delegate: called once per row with its painter, index, and the
    /// row's own rect already offset by scroll. The widget itself stays free of any specific
    /// row visual — the caller decides what a row looks like.</summary>
    public Action<UiPainter, int, UiRect>? DrawRow { get; set; }

    public float RowHeight { get; set; } = 18f;

    public bool ShowScrollBar { get; set; } = true;

    public bool StickToEnd { get; set; } = true;
    public float WheelRows { get; set; } = 3f;

    /// <summary>When set and content is shorter than the viewport, rows are bottom-anchored:
    /// painting starts <c>viewport − ContentHeight</c> below <see cref="UiElement.Bounds"/> top, so
    /// short logs sit nearest the bottom edge. <see cref="RowAt"/> takes the same shift; it vanishes
    /// once content exceeds the viewport.</summary>
    public bool AnchorToBottom { get; set; }

    public float ContentHeight => RowCount * RowHeight;

    public float MaxScroll => MathF.Max(0f, ContentHeight - Bounds.Height);

    public float ScrollOffset
    {
        get => _scroll.Target;
        set => _scroll.Target = Math.Clamp(value, 0f, MaxScroll);
    }

    /// <summary>The first row that intersects <see cref="UiElement.Bounds"/> at the current target
    /// scroll position (0 when content fits the viewport).</summary>
    public int FirstVisibleRow =>
        RowHeight <= 0f ? 0 : Math.Clamp((int)(ScrollOffset / RowHeight), 0, Math.Max(0, RowCount - 1));

    /// <summary>How many rows the viewport can intersect — the whole-row count plus one for a
    /// partial row clipped at an edge.</summary>
    public int VisibleRowCount =>
        RowHeight <= 0f ? 0 : (int)MathF.Ceiling(Bounds.Height / RowHeight) + 1;

    public void ScrollBy(float deltaPixels) => ScrollOffset += deltaPixels;

    public void ScrollByRows(float rows) => ScrollOffset += rows * RowHeight;

    public bool ScrollByWheel(float notches)
    {
        // Returns false when nothing can scroll, so the wheel can go to another element.
        if (MaxScroll <= 0f || notches == 0f) return false;
        StickToEnd = false;
        ScrollByRows(-notches * WheelRows);
        // Scrolling back to within half a pixel of the bottom re-enables following, so new rows
        // keep the view at the end.
        StickToEnd = ScrollOffset >= MaxScroll - 0.5f;
        return true;
    }

    public void ScrollToEnd() => ScrollOffset = MaxScroll;

    /// <summary>Settles the scroll to <paramref name="offset"/> without animating — for an
    /// already-open view's own initial placement or when-opened reset, where easing a pre-existing
    /// scroll position in would read as a stray motion rather than a transition.
    /// Both the target and the resting value are set so <see cref="Spring.Update"/> stays settled.</summary>
    public void SnapTo(float offset)
    {
        float clamped = System.Math.Clamp(offset, 0f, MaxScroll);
        _scroll.Target = clamped;
        // Setting both target and value stops the spring from easing toward a position already
        // reached.
        _scroll.SnapTo(clamped);
    }

    public void SnapToEnd() => SnapTo(MaxScroll);

    /// <summary>The row whose rect contains <paramref name="point"/> at the current scroll
    /// position, or -1 when the point is outside <see cref="UiElement.Bounds"/> or below the last row.
    /// Takes the same bottom-anchor paint shift as the paint loop, so a
    /// click on a short-content bottom-anchored list lands on the row that's visibly there. Uses the
    /// animated scroll value, matching the rect offset the paint pass uses.</summary>
    public int RowAt(UiVec2 point)
    {
        if (!Bounds.Contains(point) || RowHeight <= 0f) return -1;
        var anchorOffset = AnchorToBottom ? MathF.Max(0f, Bounds.Height - ContentHeight) : 0f;
        // Uses the animated value rather than the target so a click during easing hits the row
        // that is drawn there.
        int row = (int)((point.Y - Bounds.Y - anchorOffset + _scroll.Value) / RowHeight);
        // Points in the top gap of a bottom-anchored short list give a negative row and return -1.
        return row >= 0 && row < RowCount ? row : -1;
    }

    public void EnsureVisible(int row)
    {
        if (row < 0 || RowHeight <= 0f) return;
        float top = row * RowHeight;
        float bottom = top + RowHeight;
        // Scrolls only as far as needed: up to align the row's top, or down to align its bottom.
        if (top < ScrollOffset) { ScrollOffset = top; StickToEnd = false; }
        else if (bottom > ScrollOffset + Bounds.Height) ScrollOffset = bottom - Bounds.Height;
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

    protected override bool ClipsChildren => true;

    protected override void OnUpdate(float elapsedSeconds)
    {
        // While sticking, the target follows MaxScroll every frame, so rows added or a shrinking
        // viewport keep the end in view.
        if (StickToEnd) _scroll.Target = MaxScroll;
        else _scroll.Target = Math.Clamp(_scroll.Target, 0f, MaxScroll);
        _scroll.Update(elapsedSeconds);
    }

    protected override void OnDraw(UiPainter painter)
    {
        var drawRow = DrawRow;
        if (drawRow is null || RowCount <= 0 || RowHeight <= 0f || Bounds.IsEmpty) return;

        painter.PushClip(Bounds);
        float offset = _scroll.Value;
        float anchorOffset = AnchorToBottom ? MathF.Max(0f, Bounds.Height - ContentHeight) : 0f;
        int first = Math.Max(0, (int)(offset / RowHeight));
        // Inclusive upper bound covers a partial row at the bottom edge; RowCount - 1 caps it on
        // short content.
        int last = Math.Min(RowCount - 1, (int)((offset + Bounds.Height) / RowHeight));
        for (int row = first; row <= last; row++)
        {
            var rowRect = new UiRect(
                Bounds.X,
                Bounds.Y + anchorOffset + row * RowHeight - offset,
                Bounds.Width,
                RowHeight);
            drawRow(painter, row, rowRect);
        }
        painter.PopClip();
    }

    /// <summary>Where the scrollbar's track landed on the last overlay paint — empty when no
    /// scrollbar was drawn (mirrors <see cref="HasOverflow"/>). Lets a pointer hit-test the
    /// scrollbar.</summary>
    public UiRect TrackBounds { get; private set; }

    public UiRect ThumbBounds { get; private set; }

    /// <summary>True when the rows' total height exceeds <see cref="UiElement.Bounds"/> — the condition
    /// that makes <see cref="OnDrawOverlay"/> paint a thumb at all, and makes <see cref="ScrollToThumb"/>
    /// accept a press instead of ignoring it.</summary>
    public bool HasOverflow => ContentHeight > Bounds.Height && !Bounds.IsEmpty;

    /// <summary>Jumps <see cref="ScrollOffset"/> to wherever a press at vertical position
    /// <paramref name="y"/> (surface pixels, same space as <see cref="TrackBounds"/>/this element's
    /// <see cref="UiElement.Bounds"/>) corresponds to along the track — clamped into range, ignored
    /// entirely when there's no overflow at all. A click or drag-follow both go through this one
    /// mapping.</summary>
    public void ScrollToThumb(float y)
    {
        if (!HasOverflow) return;
        float thumbHeight = ThumbHeight();
        // Floored at 1 to avoid dividing by zero when the thumb fills the track.
        float travel = MathF.Max(1f, Bounds.Height - thumbHeight);
        // Centres the thumb on the press, so y equal to Bounds.Y plus half the thumb maps to
        // scroll 0.
        float normalized = Math.Clamp((y - Bounds.Y - thumbHeight * 0.5f) / travel, 0f, 1f);
        SnapTo(MaxScroll * normalized);
        StickToEnd = ScrollOffset >= MaxScroll - 0.5f;
    }

    /// <summary>
    /// The thumb is proportional to the visible fraction, at least 24 px; with 400 px visible of
    /// 1600 it is 100 px.
    /// </summary>
    private float ThumbHeight() => ContentHeight <= 0f ? 0f : MathF.Max(24f, Bounds.Height * (Bounds.Height / ContentHeight));

    protected override void OnDrawOverlay(UiPainter painter)
    {
        if (!ShowScrollBar || !HasOverflow)
        {
            // Cleared here so hit tests against the bounds never see a stale scrollbar.
            TrackBounds = UiRect.Empty;
            ThumbBounds = UiRect.Empty;
            return;
        }

        float thumbHeight = ThumbHeight();
        float travel = Bounds.Height - thumbHeight;
        // _scroll.Value (the spring's own current value), not _scroll.Target — a scroll that's still
        // settling shows the thumb where it currently IS, not where it's easing to.
        float normalizedScroll = MaxScroll <= 0f ? 0f : Math.Clamp(_scroll.Value / MaxScroll, 0f, 1f);

        TrackBounds = new UiRect(
            MathF.Round(Bounds.Right - 6f - 2f),
            Bounds.Y,
            6f,
            Bounds.Height);
        ThumbBounds = new UiRect(TrackBounds.X, MathF.Round(Bounds.Y + travel * normalizedScroll), 6f, thumbHeight);

        // The scrollbar paints in the overlay pass, after the rows.
        painter.FillRect(TrackBounds, _theme.TextDisabled.WithAlpha(40));
        painter.FillRect(ThumbBounds, _theme.TextMuted.WithAlpha(160));
    }
}
