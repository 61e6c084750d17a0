using GarnoVik.Core.Graphics;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;

namespace GarnoVik.UI.Widgets;

/// <summary>
/// A panel whose content can be taller than it is, and a scrollbar to say so.
/// </summary>
/// <remarks>
/// It scrolls the content <c>SetContent</c> names, however tall it is, over the
/// viewport the layout gave it: the measure takes whatever space is offered,
/// and the arrange walks the content up by the offset. The content measures
/// against an infinite height, so its natural height decides the scrolling
/// range, and <see cref="MaxScroll"/> reads the difference once the viewport is
/// arranged.
/// <para>
/// The arrange uses the eased spring value, never the target, so the content
/// and the scrollbar's thumb move together.
/// </para>
/// <para>
/// The scrollbar is drawn over the right edge - the viewport does not give a
/// column back for it, which would mean measuring the content twice a frame to
/// find out whether it overflows.
/// </para>
/// </remarks>
public class ScrollView : UiElement, IWheelScrollable
{
    /// <summary>
    /// Held directly because ScrollView derives from UiElement, not Control, and has no Theme of
    /// its own.
    /// </summary>
    private readonly UiTheme _theme;

    private float _contentHeight;
    /// <summary>
    /// The offset the last arrange placed the content at; EnsureVisible needs it to turn on-screen
    /// rects back into content coordinates.
    /// </summary>
    private float _arrangedOffset;
    /// <summary>
    /// Distance from the thumb's top to where the pointer grabbed it, kept for the whole drag so
    /// the thumb does not jump under the pointer.
    /// </summary>
    private float _grab;

    /// <summary>
    /// The scroll offset, eased - the bar's thumb and the content ride one
    /// spring, so they cannot part company on a fast sweep. Its <em>target</em>
    /// is where a notch, a drag or <see cref="EnsureVisible"/> is heading.
    /// </summary>
    private readonly Spring _offset = new(0f, 0.12f);

    /// <summary>
    /// How far one wheel notch carries the viewport, in design units.
    /// </summary>
    public float WheelStep { get; set; } = 110f;

    /// <summary>
    /// How much room a revealed target leaves between it and the viewport's
    /// edge, in design units. A list row at the very edge is a row the player
    /// cannot tell is half visible.
    /// </summary>
    public float RevealMargin { get; set; } = 14f;

    /// <summary>
    /// The bar's width, in design units.
    /// </summary>
    public float ScrollbarWidth { get; set; } = 12f;

    /// <summary>
    /// The band over the bar a press is claimed within, widened past
    /// <see cref="ScrollbarWidth"/> so grabbing the bar does not demand a
    /// pixel-perfect hit on a 12-unit strip at 4K.
    /// </summary>
    public float ScrollbarHitWidth { get; set; } = 48f;

    /// <summary>
    /// Creates a view over <paramref name="theme"/> with no content set.
    /// </summary>
    public ScrollView(UiTheme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);

        _theme = theme;
    }

    /// <summary>
    /// How far the viewport is heading into the content, in pixels, clamped to
    /// <see cref="MaxScroll"/>. Setting it retargets the spring; the content
    /// eases toward the value rather than landing in one frame.
    /// </summary>
    public float ScrollOffset
    {
        get => _offset.Target;
        // Reading gives the target, not where the content is drawn right now; ScrollBy and
        // ScrollToEnd build on this.
        set => _offset.Target = Math.Clamp(value, 0f, MaxScroll);
    }

    /// <summary>
    /// The scrolling range - zero while the content fits the viewport.
    /// </summary>
    public float MaxScroll => MathF.Max(0f, _contentHeight - Bounds.Height);

    /// <summary>
    /// Names the thing the view scrolls, replacing any previous content; the
    /// view measures it against an infinite height and arranges it at the
    /// offset.
    /// </summary>
    public void SetContent(UiElement content)
    {
        ArgumentNullException.ThrowIfNull(content);

        ClearChildren();
        AddChild(content);
    }

    /// <summary>
    /// Scrolls by a number of pixels (positive = content shifts up, into view
    /// from below).
    /// </summary>
    public void ScrollBy(float deltaPixels) => ScrollOffset += deltaPixels;

    /// <summary>
    /// Scrolls to the very end of the content's height range.
    /// </summary>
    public void ScrollToEnd() => ScrollOffset = MaxScroll;

    /// <summary>
    /// Scrolls by wheel notches, each <see cref="WheelStep"/> design units.
    /// Unhandled when the content fits and there is nowhere to go.
    /// </summary>
    public bool ScrollByWheel(float notches)
    {
        // Returning false when nothing can move lets the wheel go to an outer scroller.
        if (MaxScroll <= 0f || notches == 0f)
        {
            return false;
        }

        // Wheel notches are positive for scrolling up, so the sign flips: one notch up at scale 1
        // moves the target 110 px toward the top.
        ScrollOffset -= notches * Px(WheelStep);
        return true;
    }

    /// <summary>
    /// Whether <paramref name="point"/> is over the scrollbar's hit band - what
    /// a press checks before giving the point to the content.
    /// </summary>
    public bool IsOverScrollbar(UiVec2 point)
    {
        if (MaxScroll <= 0f || !Bounds.Contains(point))
        {
            return false;
        }

        // The band is measured in from the right edge, so it overlaps the content's right-hand
        // strip while the bar is showing.
        return point.X >= Bounds.Right - Px(ScrollbarHitWidth);
    }

    /// <summary>
    /// A press on the bar: a press <em>on</em> the thumb holds its grip where
    /// it is; a press on the track centres the thumb there and then.
    /// </summary>
    public void BeginScrollbarDrag(UiVec2 point)
    {
        (float thumbY, float thumbHeight) = Thumb(ScrollOffset);
        // A press below the thumb centres it on the pointer: grab is half the thumb's height.
        _grab = point.Y >= thumbY && point.Y < thumbY + thumbHeight
            ? point.Y - thumbY
            : thumbHeight * 0.5f;

        DragScrollbar(point);
    }

    /// <summary>
    /// A drag on the bar: the thumb moves with the pointer directly, without
    /// the spring's easing. Only the pointer's vertical position counts.
    /// </summary>
    public void DragScrollbar(UiVec2 point)
    {
        float thumbTrack = Bounds.Height - Thumb(ScrollOffset).Height;
        if (thumbTrack <= 0f)
        {
            return;
        }

        // Maps the thumb's top from 0..track onto 0..MaxScroll; e.g. a 300 px track, thumb top 150
        // px down, range 900 gives 450.
        ScrollOffset = (point.Y - _grab - Bounds.Y) / thumbTrack * MaxScroll;
        // Snapped so the thumb follows the pointer exactly rather than easing behind it.
        _offset.SnapTo(ScrollOffset);
    }

    /// <summary>
    /// Scrolls the viewport until <paramref name="target"/> - a rectangle in the
    /// current, arranged coordinates of the content - is on screen, with
    /// <see cref="RevealMargin"/> to spare from whichever edge needed it. It
    /// moves only as far as it takes: a target already on screen is not nudged.
    /// </summary>
    /// <remarks>
    /// A content row's top sits at <c>target.Y - Bounds.Y + offset</c> in
    /// pixels, where the offset is the one the last arrange used.
    /// </remarks>
    public void EnsureVisible(UiRect target)
    {
        if (MaxScroll <= 0f || target.IsEmpty)
        {
            return;
        }

        // Example: target 40 px above the viewport top with offset 200 gives a content-space top
        // of 160.
        float top = target.Y - Bounds.Y + _arrangedOffset;
        float bottom = top + target.Height;
        float margin = Px(RevealMargin);

        // The top edge first: where both edges' demands diverge, the top wins.
        if (top - margin < ScrollOffset)
        {
            // Returning here means a target taller than the viewport shows its top, not its
            // bottom.
            ScrollOffset = top - margin;
            return;
        }

        if (bottom + margin > ScrollOffset + Bounds.Height)
        {
            ScrollOffset = bottom + margin - Bounds.Height;
        }
    }

    protected override bool ClipsChildren => true;

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        // Recomputed each measure, so MaxScroll follows content that grows or shrinks.
        _contentHeight = 0f;

        foreach (UiElement child in Children)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                continue;
            }

            // Height to its natural desired size - the content is described at
            // its full height and the viewport clips a window of it.
            child.Measure(context, new UiVec2(available.X, float.PositiveInfinity));
            _contentHeight = MathF.Max(_contentHeight, child.DesiredSize.Y);
        }

        // The viewport takes all the space offered, so it needs a bounded height from its parent.
        return available;
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        // The target is clamped to the current range first; the offset the
        // arrange walks the content by comes from the eased value.
        _offset.Target = Math.Clamp(_offset.Target, 0f, MaxScroll);
        float offset = Math.Clamp(_offset.Value, 0f, MaxScroll);
        _arrangedOffset = offset;

        // Each visible child gets the viewport's width and its natural height.
        // Collapsed children take no slot.
        foreach (UiElement child in Children)
        {
            if (child.Visibility != Visibility.Collapsed)
            {
                // Each child is shifted up by the eased offset; ClipsChildren hides what ends up
                // outside the viewport.
                child.Arrange(new UiRect(contentRect.X, contentRect.Y - offset, contentRect.Width, child.DesiredSize.Y));
            }
        }
    }

    protected override void OnUpdate(float elapsedSeconds) => _offset.Update(elapsedSeconds);

    protected override void OnDrawOverlay(UiPainter painter)
    {
        // Content that fits has no affordance to show - a bar with nothing to
        // move is a bar that lies about there being more.
        if (MaxScroll <= 0f)
        {
            return;
        }

        float width = painter.Context.Px(ScrollbarWidth);
        float barX = Bounds.Right - width;

        // The thumb sits where the spring has the content: the two ride the
        // same offset and ease together.
        (float thumbY, float thumbHeight) = Thumb(_offset.Value);

        painter.FillRect(new UiRect(barX, Bounds.Y, width, Bounds.Height), _theme.Border.WithAlpha((byte)60), UiBlend.AlphaBlend);
        painter.FillRect(
            new UiRect(barX, thumbY, width, thumbHeight),
            Bgra32.FromRgb(55, 235, 95),
            UiBlend.AlphaBlend);
    }

    /// <summary>
    /// The thumb's top and height for an offset in pixels: the thumb's height is
    /// the visible fraction of the track, never below 24 design units, and its
    /// travel is the offset's fraction of the range.
    /// </summary>
    private (float Y, float Height) Thumb(float offset)
    {
        // Thumb height is the visible share of the track; e.g. 300 px viewport over 1200 px
        // content gives 75 px, floored at 24 units.
        float height = MathF.Max(Px(24f), Bounds.Height * (Bounds.Height / _contentHeight));
        float track = Bounds.Height - height;
        // Callers reach this only while MaxScroll is positive, so the division is by a non-zero
        // range.
        float fraction = Math.Clamp(offset, 0f, MaxScroll) / MaxScroll;

        return (Bounds.Y + track * fraction, height);
    }

    /// <summary>
    /// Falls back to raw design units before a layout context is attached.
    /// </summary>
    private float Px(float designUnits) => Context?.Px(designUnits) ?? designUnits;
}
