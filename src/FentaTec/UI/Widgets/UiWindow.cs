using FentaTec.UI.Animation;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.UI.Widgets;

/// <summary>
/// A movable, resizable window: title bar, content area, close button, resize grip and focus state.
/// Position and size are kept in CSS px inside a <see cref="WindowLayer"/>. Drag interaction (move,
/// edge and corner resize) runs through <see cref="MoveBy"/> and <see cref="ResizeBy"/>, and
/// <see cref="SnapToEdges"/> runs against the viewport. The <see cref="CloseRequested"/> event is what
/// the caller uses to actually hide the window. Rounded plates and the drop shadow come from an
/// optional <see cref="UiSurfaces"/> set. Text is drawn through plain <see cref="UiPainter"/> calls.
/// </summary>
public class UiWindow : UiElement
{
    private UiElement? _content;
    private readonly Spring _focus = new(0f, 0.1f);
    private readonly Spring _hoverEdge = new(0f, 0.12f);

    public UiWindow(UiTheme theme, string title = "")
    {
        ArgumentNullException.ThrowIfNull(theme);
        Theme = theme;
        Title = title;
    }

    // -- configuration (set before use; not part of the per-window event lifecycle) ---------

    public UiTheme Theme { get; }
    public string Title { get; set; }

    /// <summary>Current outer rect in CSS px. Mutated by the drag and resize methods.</summary>
    public UiRect Frame { get; set; } = new(80f, 80f, 900f, 520f);

    /// <summary>Floor applied to <see cref="ResizeBy"/> so the window can never be shrunk past it.</summary>
    public UiVec2 MinSize { get; set; } = new(320f, 140f);

    /// <summary>Whether edge/corner resize handling is enabled.</summary>
    public bool IsResizable { get; set; } = true;

    /// <summary>Whether title-bar dragging is enabled.</summary>
    public bool IsMovable { get; set; } = true;

    /// <summary>Whether the window participates in hit testing and paints at all.</summary>
    public bool IsOpen { get; set; } = true;

    /// <summary>Whether the title bar shows a close button, and whether clicking it raises
    /// <see cref="CloseRequested"/>.</summary>
    public bool CanClose { get; set; } = true;

    /// <summary>Height of the title bar strip at the top of <see cref="Frame"/>, in CSS px.</summary>
    public float TitleHeight { get; set; } = 30f;

    /// <summary>Width of the invisible edge/corner grab region for resizing, in CSS px.</summary>
    public float GripSize { get; set; } = 6f;

    /// <summary>Font size of the title text, in CSS px.</summary>
    public float TitleTextSize { get; set; } = 13f;

    /// <summary>Horizontal inset of the title text and close button from <see cref="Frame"/>'s edges, in CSS px.</summary>
    public float Gutter { get; set; } = 12f;

    /// <summary>When true, the window paints only its title bar and skips <see cref="Content"/>
    /// entirely — no client backplate, no per-element draw calls inside the content tree.</summary>
    public bool IsCollapsed { get; set; }

    /// <summary>Corner radius, in CSS px, applied to the frame and title bar plates.</summary>
    public float CornerRadius { get; set; }

    /// <summary>The nine-slice surface set this window draws its rounded plates and drop shadow from.
    /// It may be shared across windows and is owned by whoever creates it, so this property only holds
    /// the reference. When <c>null</c>, the plates use a default slice and no shadow is drawn.</summary>
    public UiSurfaces? Surfaces { get; set; }

    /// <summary>Whether this window is the layer's current top window. Set by
    /// <see cref="WindowLayer.Raise"/>, not by calling this window's own methods.</summary>
    public bool IsFocusedWindow { get; set; }

    /// <summary>The region of this window last reported as under the pointer. Set by
    /// <see cref="WindowLayer.UpdatePointer"/>.</summary>
    public WindowRegion HoveredRegion { get; set; }

    /// <summary>The pointer's last known position, in the same space as
    /// <see cref="ClientRect"/>/<see cref="TitleRect"/>. Stored by <see cref="WindowLayer.UpdatePointer"/>
    /// rather than polled from the Input layer at draw time, so <see cref="OnDraw"/> stays a pure read
    /// of in-memory state.</summary>
    public UiVec2 PointerPosition { get; set; }

    /// <summary>The single child hosted in this window's client area. A window is a single-child
    /// container, so assigning a new value detaches the previous child before adding the new one.</summary>
    public UiElement? Content
    {
        get => _content;
        set
        {
            // Reassigning the same child is a no-op, so it is not detached and re-added.
            if (_content == value) return;
            // Clears every child, not just the old content, since the window hosts only one.
            ClearChildren();
            _content = value;
            if (value is not null) AddChild(value);
        }
    }

    /// <summary>The area of <see cref="Frame"/> below the title bar; empty while collapsed.</summary>
    public UiRect ClientRect => IsCollapsed
        ? UiRect.Empty
        : UiRect.FromEdges(Frame.X, Frame.Y + TitleHeight, Frame.Right, Frame.Bottom);

    /// <summary>The drag-to-move region: the top strip of <see cref="Frame"/>.</summary>
    public UiRect TitleRect => new(Frame.X, Frame.Y, Frame.Width, MathF.Min(TitleHeight, Frame.Height));

    /// <summary>The rect actually painted: <see cref="Frame"/> normally, collapsing to just
    /// <see cref="TitleRect"/> once <see cref="IsCollapsed"/>.</summary>
    public UiRect VisibleFrame => IsCollapsed ? TitleRect : Frame;

    /// <summary>The close button's hit/draw rect: a square near the title bar's right end, shrinking
    /// with it on a short title bar. <see cref="UiRect.Empty"/> when <see cref="CanClose"/> is false.</summary>
    public UiRect CloseRect
    {
        get
        {
            if (!CanClose) return UiRect.Empty;
            var titleHeight = MathF.Min(TitleHeight, Frame.Height);
            // With TitleHeight 30 and Gutter 12 the button is 24 px square, inset 6 px from the
            // right; the floor of 1 keeps it non-empty on a tiny title bar.
            var size = MathF.Max(1f, titleHeight - Gutter * 0.5f);
            return new UiRect(
                Frame.Right - size - Gutter * 0.5f,
                Frame.Y + (titleHeight - size) * 0.5f,
                size,
                size);
        }
    }

    /// <summary>Fires when <see cref="CloseRect"/> is clicked — this class never hides itself, so the
    /// caller must subscribe and flip <see cref="IsOpen"/> (or destroy the window) in response.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Explicitly asks the caller to close this window. Normal title-bar use is
    /// via <see cref="CloseRect"/>'s own hit region; exposed publicly so any programmatic close can
    /// raise it without a synthetic click.</summary>
    public void RequestClose() => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Hit-tests one point against this window's chrome and client region. Returns
    /// <see cref="WindowRegion.None"/> for a point outside <see cref="VisibleFrame"/> or
    /// when <see cref="IsOpen"/> is false — <see cref="WindowLayer"/> consults this per window, topmost
    /// first, to decide which window (if any) the pointer is over.</summary>
    public WindowRegion RegionAt(UiVec2 point)
    {
        var frame = VisibleFrame;
        if (!IsOpen || !frame.Contains(point)) return WindowRegion.None;

        var region = WindowRegion.None;
        // A collapsed window has no resize bands; its whole title strip acts as a drag handle.
        if (IsResizable && !IsCollapsed)
        {
            // The grip is floored at 3 px so a zero or negative GripSize still leaves a grabbable
            // edge band.
            var grip = MathF.Max(3f, GripSize);
            // Left wins over Right, and Top over Bottom, when the frame is narrower than two
            // grips, so a region never carries both opposite edges.
            if (point.X - frame.X <= grip) region |= WindowRegion.Left;
            else if (frame.Right - point.X <= grip) region |= WindowRegion.Right;
            if (point.Y - frame.Y <= grip) region |= WindowRegion.Top;
            else if (frame.Bottom - point.Y <= grip) region |= WindowRegion.Bottom;
            // Edge bands take priority over the title bar, so the top grip strip resizes instead
            // of moving the window.
            if (region != WindowRegion.None) return region;
        }

        return TitleRect.Contains(point) ? WindowRegion.Title : WindowRegion.Client;
    }

    /// <summary>Drag-to-move: offsets <see cref="Frame"/> by <paramref name="delta"/>, then keeps it
    /// inside the viewport via <see cref="ClampIntoView"/> so the window can't be dragged off into
    /// unreachable space.</summary>
    public void MoveBy(UiVec2 delta, UiVec2 viewport)
    {
        Frame = Frame.Offset(delta.X, delta.Y);
        ClampIntoView(viewport);
    }

    /// <summary>Keeps <see cref="Frame"/> from drifting greatly offscreen, leaving a grabbable strip
    /// ~80 px wide on each axis so the window stays draggable back into view even after an
    /// aggressive drag.</summary>
    public void ClampIntoView(UiVec2 viewport)
    {
        const float minVisible = 80f;
        // For a 900 px wide frame xMin is -820, leaving 80 px on screen at the left; a frame
        // narrower than 80 px gets xMin 0 and cannot leave at all.
        float xMin = MathF.Min(0f, minVisible - Frame.Width);
        // Max with 0 keeps xMax from falling below xMin on a viewport narrower than 80 px, which
        // Math.Clamp would reject by throwing.
        float xMax = MathF.Max(0f, viewport.X - minVisible);
        // The bottom limit keeps at least the larger of 80 px and the title height visible, so the
        // title bar stays reachable for dragging.
        float titleRegion = MathF.Max(minVisible, TitleHeight);
        float yMax = MathF.Max(0f, viewport.Y - titleRegion);
        // Y is floored at 0 so the title bar can never sit above the viewport top.
        Frame = new UiRect(
            Math.Clamp(Frame.X, xMin, xMax),
            Math.Clamp(Frame.Y, 0f, yMax),
            Frame.Width,
            Frame.Height);
    }

    /// <summary>Resize-by-drag: grows or shrinks <paramref name="edges"/>' sides of
    /// <paramref name="start"/> by <paramref name="delta"/>, flooring each moved side against
    /// <see cref="MinSize"/> so the window can never collapse past it. Takes an explicit
    /// <paramref name="start"/> snapshot (captured once at drag-begin, by <see cref="WindowLayer"/>) rather
    /// than mutating <see cref="Frame"/> in place, so total error stays bounded across
    /// many incremental drag updates instead of accumulating round-by-round.</summary>
    public void ResizeBy(WindowRegion edges, UiVec2 delta, UiRect start)
    {
        float x = start.X, y = start.Y, right = start.Right, bottom = start.Bottom;
        // Each moved edge is limited by the opposite edge of the same drag, so with MinSize.X 320
        // and start.Right 1000 the left edge stops at 680 however far the pointer goes.
        if ((edges & WindowRegion.Left) != 0) x = MathF.Min(start.X + delta.X, right - MinSize.X);
        // Uses the possibly adjusted x, so if both Left and Right were set the width floor still
        // holds against the new left edge.
        if ((edges & WindowRegion.Right) != 0) right = MathF.Max(start.Right + delta.X, x + MinSize.X);
        if ((edges & WindowRegion.Top) != 0) y = MathF.Min(start.Y + delta.Y, bottom - MinSize.Y);
        if ((edges & WindowRegion.Bottom) != 0) bottom = MathF.Max(start.Bottom + delta.Y, y + MinSize.Y);
        Frame = UiRect.FromEdges(x, y, right, bottom);
    }

    /// <summary>Snaps <see cref="Frame"/>'s top-left corner to a nearby viewport edge/corner within
    /// <paramref name="distance"/> CSS px — a no-op for any axis not within range, so a window far
    /// from every edge is left exactly where it was dropped.</summary>
    public void SnapToEdges(UiVec2 viewport, float distance)
    {
        if (distance <= 0f) return;
        float x = Frame.X, y = Frame.Y;
        // The left/top edge is checked first, so a window within range of both opposite edges
        // snaps to 0.
        if (MathF.Abs(x) <= distance) x = 0f;
        else if (MathF.Abs(viewport.X - Frame.Right) <= distance) x = viewport.X - Frame.Width;
        if (MathF.Abs(y) <= distance) y = 0f;
        else if (MathF.Abs(viewport.Y - Frame.Bottom) <= distance) y = viewport.Y - Frame.Height;
        Frame = new UiRect(x, y, Frame.Width, Frame.Height);
    }

    /// <summary>Rounds <see cref="Frame"/> to whole CSS px once, at the end of a drag/resize gesture —
    /// keeps border/text edges on the whole-pixel grid, so a resting window never shows a hairline
    /// blur from an off-grid edge.</summary>
    public void SnapToPixelGrid() =>
        Frame = new UiRect(
            MathF.Round(Frame.X),
            MathF.Round(Frame.Y),
            MathF.Round(Frame.Width),
            MathF.Round(Frame.Height));

    protected override void OnUpdate(float elapsedSeconds)
    {
        _focus.Target = IsFocusedWindow ? 1f : 0f;
        _focus.Update(elapsedSeconds);
        // The edge spring tracks only edge bands, not title or client hover.
        _hoverEdge.Target = (HoveredRegion & WindowRegion.AnyEdge) != 0 ? 1f : 0f;
        _hoverEdge.Update(elapsedSeconds);
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        // Content is measured against the frame below the title bar, not the offered space; the
        // max with 0 covers a frame shorter than the title.
        _content?.Measure(context, new UiVec2(Frame.Width, MathF.Max(0f, Frame.Height - TitleHeight)));
        return available;
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        if (_content is null) return;
        // Collapsing the child skips its layout and paint while the window is collapsed or closed,
        // without removing it from the tree.
        if (IsCollapsed || !IsOpen) { _content.Visibility = Visibility.Collapsed; return; }
        _content.Visibility = Visibility.Visible;
        _content.Arrange(ClientRect);
    }

    protected override bool ClipsChildren => true;
    protected override UiRect ClipRect => ClientRect;

    /// <summary>Font for the title text and the close glyph; falls back to the theme's mono font.</summary>
    public UiFont? TitleFont { get; set; }

    /// <summary>When true, the window draws a drop shadow from <see cref="Surfaces"/>' shadow slice
    /// via <see cref="UiPainter.DrawShadow"/> before its panel fill.</summary>
    public bool DropShadow { get; set; }

    protected override void OnDraw(UiPainter painter)
    {
        if (!IsOpen) return; // closed windows emit no paint at all.
        var frame = VisibleFrame;
        var focus = _focus.Value;
        var surfaces = Surfaces;

        NineSlice rounded = surfaces?.Rounded ?? default;

        // Drawn before the panel fill so the panel's own opaque surface covers the shadow sprite's
        // own clear, empty center.
        if (DropShadow && surfaces is not null)
            painter.DrawShadow(frame, surfaces.Shadow, Theme.Shadow, 10f, new UiVec2(0f, 3f));
        painter.FillRoundedRect(frame, rounded, Theme.Panel, CornerRadius);

        DrawTitleBar(painter, focus);

        // The stroke width is the scale rounded to whole device units, at least 1, so the border
        // stays crisp at fractional scales.
        var unit = MathF.Max(1f, MathF.Round(painter.Context.Scale));
        // The border moves 45% of the way toward the text colour at full focus, easing in with the
        // focus spring.
        var border = Interpolate.Lerp(Theme.Border, Theme.Text, focus * 0.45f);
        painter.StrokeRect(frame, unit, border);

        if (!IsCollapsed && IsResizable) DrawResizeGrip(painter, unit);
    }

    private void DrawTitleBar(UiPainter painter, float focus)
    {
        var titleRect = TitleRect;
        var rounded = Surfaces?.Rounded ?? default;
        painter.FillRoundedRect(
            titleRect,
            rounded,
            Theme.Surface,
            CornerRadius);
        // The height check keeps the squaring rect inside the title bar when the radius exceeds
        // it.
        if (!IsCollapsed && titleRect.Height > CornerRadius)
        {
            // Square off the plate's bottom corners so the header joins the client area without a seam.
            painter.FillRect(
                new UiRect(titleRect.X, titleRect.Bottom - CornerRadius, titleRect.Width, CornerRadius),
                Theme.Surface);
        }

        var font = TitleFont ?? Theme.Mono;
        var size = TitleTextSize;
        // Rounded so the title baseline lands on whole pixels.
        var textY = MathF.Round(titleRect.Y + (titleRect.Height - font.LineHeight(size)) * 0.5f);
        painter.DrawText(
            font,
            Title.ToUpperInvariant().AsSpan(),
            new UiVec2(MathF.Round(titleRect.X + Gutter), textY),
            size,
            Interpolate.Lerp(Theme.TextMuted, Theme.Text, focus));

        // A 1 px separator at the title bar's bottom, on a rounded Y so it does not blur across
        // two rows.
        painter.FillRect(new UiRect(titleRect.X, MathF.Round(titleRect.Bottom - 1f), titleRect.Width, 1f), Theme.Border);

        if (CanClose) DrawCloseButton(painter, CloseRect);
    }

    private void DrawCloseButton(UiPainter painter, UiRect rect)
    {
        // PointerPosition (set by WindowLayer.UpdatePointer) lets this highlight on the button
        // itself rather than just the parent title bar.
        var hovered = (HoveredRegion & WindowRegion.Title) != 0 && rect.Contains(PointerPosition);
        if (hovered) painter.FillRect(rect, Theme.Danger.WithAlpha(160));
        var font = TitleFont ?? Theme.Mono;
        var size = TitleTextSize;
        var glyph = "×".AsSpan();
        var glyphWidth = font.MeasureWidth(glyph, size);
        painter.DrawText(
            font,
            glyph,
            new UiVec2(
                MathF.Round(rect.X + (rect.Width - glyphWidth) * 0.5f),
                MathF.Round(rect.Y + (rect.Height - font.LineHeight(size)) * 0.5f)),
            size,
            hovered ? Theme.Text : Theme.TextMuted);
    }

    private void DrawResizeGrip(UiPainter painter, float unit)
    {
        // A tiny hash of square dots along the bottom and right edges near the bottom-right corner,
        // built from plain rects so it needs no dedicated sprite.
        var frame = VisibleFrame;
        float size = MathF.Max(2f, unit * 2f);
        float gap = size * 2f;
        var color = Theme.TextMuted.WithAlpha(120);
        for (int i = 1; i <= 3; i++)
        {
            float offset = gap * i;
            // With size 2 and gap 4, dots sit at offsets 4, 8 and 12 from the corner on each of
            // the two arms.
            painter.FillRect(new UiRect(frame.Right - offset - size, frame.Bottom - size - gap * 1f, size, size), color);
            painter.FillRect(new UiRect(frame.Right - size - gap * 1f, frame.Bottom - offset - size, size, size), color);
        }
    }
}
