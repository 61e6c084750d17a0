using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Widgets;

/// <summary>
/// A single-child container that measures its content at unconstrained height, clips the
/// overflow, and draws a scrollbar while there is more to show. It scrolls by wheel, by
/// dragging the scrollbar, or when <see cref="EnsureVisible"/> is called with a target's bounds.
/// </summary>
public class ScrollView : UiElement, IWheelScrollable
{
    /// <summary>Design units of offset per wheel notch.</summary>
    public const float DefaultWheelStep = 110f;

    private readonly UiTheme _theme;
    private readonly Spring _offset = new(0f, 0.12f);
    private float _contentHeight;
    private float _arrangedOffset;
    private float _grab;
    private float? _restore;

    public ScrollView(UiTheme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        _theme = theme;
    }

    /// <summary>Design units of offset per wheel notch.</summary>
    public float WheelStep { get; set; } = DefaultWheelStep;

    /// <summary>Design units of air kept between a revealed target and the viewport edge.</summary>
    public float RevealMargin { get; set; } = 14f;

    /// <summary>Design units on the right edge where a press starts a bar drag.</summary>
    public float ScrollbarHitWidth { get; set; } = 18f;

    /// <summary>
    /// The target offset in pixels, clamped; the drawn offset eases toward it.
    /// <see cref="SnapToTarget"/> jumps without waiting out the spring.
    /// </summary>
    public float ScrollOffset
    {
        get => _offset.Target;
        // Clamped against the current bounds; a value set before layout can clamp to zero.
        set => _offset.Target = Math.Clamp(value, 0f, MaxScroll);
    }

    /// <summary>How far the content can travel; zero when it all fits.</summary>
    public float MaxScroll => MathF.Max(0f, _contentHeight - Bounds.Height);

    /// <summary>Replaces the hosted child; one child is the contract.</summary>
    public void SetContent(UiElement content)
    {
        ArgumentNullException.ThrowIfNull(content);
        ClearChildren();
        AddChild(content);
    }

    /// <summary>Scrolls by <paramref name="deltaPixels"/>, clamped; the spring carries it.</summary>
    public void ScrollBy(float deltaPixels) => ScrollOffset += deltaPixels;

    /// <summary>Jumps to the target without easing.</summary>
    public void SnapToTarget() => _offset.SnapTo(_offset.Target);

    /// <summary>
    /// Requests an offset to restore. The value is a request; arrange clamps it to the first
    /// size it is laid out at, since no bounds can be trusted at the moment a screen restores it.
    /// </summary>
    public void RestoreOffset(float offset) => _restore = offset;

    /// <summary>Pins the viewport to the content's end: new entries stay in view.</summary>
    public void ScrollToEnd() => ScrollOffset = MaxScroll;

    /// <summary>Applies a wheel turn, positive scrolling toward the top; false when there is nothing to scroll.</summary>
    public bool ScrollByWheel(float notches)
    {
        if (MaxScroll <= 0f || notches == 0f)
        {
            return false;
        }
        // Positive notches reduce the offset, moving the content toward its top.
        ScrollOffset -= notches * Px(WheelStep);
        return true;
    }

    /// <summary>True over the right-edge bar at the viewport's current extent.</summary>
    public bool IsOverScrollbar(UiVec2 point)
        => MaxScroll > 0f && Bounds.Contains(point) && point.X >= Bounds.Right - Px(ScrollbarHitWidth);

    /// <summary>Starts a thumb drag: a press on the thumb keeps it under the pointer; on the track its centre jumps there.</summary>
    public void BeginScrollbarDrag(UiVec2 point)
    {
        (float top, float thumb) = Thumb(ScrollOffset);
        // A press on the thumb keeps its grab point; a press on the track centres the thumb on the
        // pointer.
        _grab = point.Y >= top && point.Y < top + thumb ? point.Y - top : thumb * 0.5f;
        DragScrollbar(point);
    }

    /// <summary>Moves the thumb to the pointer without easing.</summary>
    public void DragScrollbar(UiVec2 point)
    {
        // Travel is the track height less the thumb; no travel leaves nothing to drag.
        float travel = Bounds.Height - Thumb(ScrollOffset).Size;
        if (travel <= 0f)
        {
            return;
        }
        // Maps thumb position linearly onto offset; e.g. 300 px travel and 900 px max scroll,
        // thumb 100 px down gives 300 px.
        ScrollOffset = (point.Y - _grab - Bounds.Y) / travel * MaxScroll;
        // Snapping keeps the thumb locked to the pointer instead of lagging behind the spring.
        _offset.SnapTo(ScrollOffset);
    }

    /// <summary>
    /// Moves the viewport the least that brings <paramref name="target"/> — in window space,
    /// as its element bounds are — inside it, keeping <see cref="RevealMargin"/> of air. A
    /// target already visible, an empty target, or a view that does not scroll leaves the
    /// offset alone.
    /// </summary>
    public void EnsureVisible(UiRect target)
    {
        if (MaxScroll <= 0f || target.IsEmpty)
        {
            return;
        }
        // Converts window-space bounds to content space using the offset they were last arranged
        // with, not the eased current one.
        float currentTop = target.Y - Bounds.Y + _arrangedOffset;
        float currentBottom = currentTop + target.Height;
        float margin = Px(RevealMargin);
        // Top wins when the target is taller than the viewport.
        if (currentTop - margin < ScrollOffset)
        {
            ScrollOffset = currentTop - margin;
        }
        else if (currentBottom + margin > ScrollOffset + Bounds.Height)
        {
            ScrollOffset = currentBottom + margin - Bounds.Height;
        }
    }

    protected override bool ClipsChildren => true;

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        // Unconstrained height: that is the point of the element.
        _contentHeight = 0f;
        foreach (UiElement child in Children)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            child.Measure(context, new UiVec2(available.X, float.PositiveInfinity));
            _contentHeight = MathF.Max(_contentHeight, child.DesiredSize.Y);
        }
        // Takes all it is offered; the content's height only sets MaxScroll.
        return available;
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        if (_restore is { } restored)
        {
            // Restore runs after measure, so MaxScroll reflects this layout's content and bounds.
            _offset.SnapTo(Math.Clamp(restored, 0f, MaxScroll));
            _restore = null;
        }
        // Re-clamps the target each arrange, since content or viewport may have shrunk.
        _offset.Target = Math.Clamp(_offset.Target, 0f, MaxScroll);
        float offset = Math.Clamp(_offset.Value, 0f, MaxScroll);
        // Saved so EnsureVisible can undo the offset baked into the children's bounds.
        _arrangedOffset = offset;
        foreach (UiElement child in Children)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            child.Arrange(new UiRect(contentRect.X, contentRect.Y - offset, contentRect.Width, child.DesiredSize.Y));
        }
    }

    protected override void OnUpdate(float elapsedSeconds) => _offset.Update(elapsedSeconds);

    protected override void OnDrawOverlay(UiPainter painter)
    {
        if (MaxScroll <= 0f)
        {
            return;
        }
        float thickness = painter.Context.Px(4f);
        float right = Bounds.Right - thickness;
        (float top, float height) = Thumb(_offset.Value);
        painter.FillRect(new UiRect(right, Bounds.Y, thickness, Bounds.Height), _theme.Border.WithAlpha(40));
        painter.FillRect(new UiRect(right, top, thickness, height), _theme.Large
            ? UiPalette.White(0.42f) : _theme.Accent.WithAlpha(160));
    }

    /// <summary>The thumb's on-screen top and height at the given smoothed offset.</summary>
    private (float Top, float Size) Thumb(float offset)
    {
        // At least 24 units tall; e.g. a 300 px view of 1200 px content gives a 75 px thumb.
        float size = MathF.Max(Px(24f), Bounds.Height * (Bounds.Height / _contentHeight));
        float travel = Bounds.Height - size;
        // Only reached while MaxScroll is positive from the callers shown, so the division has a
        // non-zero divisor there.
        return (Bounds.Y + travel * (Math.Clamp(offset, 0f, MaxScroll) / MaxScroll), size);
    }

    private float Px(float designUnits) => Context?.Px(designUnits) ?? designUnits;
}
