using FentaTec.Input;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Widgets;

/// <summary>
/// Owns an ordered stack of <see cref="UiWindow"/>s: routes click-to-raise, picks the topmost hit per
/// <see cref="UpdatePointer"/>, and keeps drag state on this class rather than on
/// <see cref="UiRoot"/> so the host never needs to know window-vs-widget semantics exist at all.
/// Added to a <see cref="UiRoot"/> like any other element, so it participates in the normal
/// Measure/Arrange/Update/Draw passes for free.
///
/// Note: while a window is being dragged, <see cref="IsManipulating"/> is true; a host can check it
/// to keep an in-flight drag from reaching anything else under the cursor.</summary>
public partial class WindowLayer : UiElement
{
    private readonly List<UiWindow> _windows = [];
    private UiWindow? _active;
    private WindowRegion _mode;
    private UiVec2 _grabPoint;
    private UiRect _grabFrame;

    public IReadOnlyList<UiWindow> Windows => _windows;
    public UiWindow? Focused { get; private set; }

    /// <summary>True while a move/resize drag is in flight.</summary>
    public bool IsManipulating => _active is not null;

    public UiWindow? Active => _active;

    public WindowRegion ActiveRegion => _active is null ? WindowRegion.None : _mode;

    /// <summary>Distance, in CSS px, within which a dragged window snaps to a viewport edge —
    /// passed as <see cref="UiWindow.SnapToEdges"/>'s <c>distance</c> parameter.</summary>
    public float SnapDistance { get; set; } = 12f;

    /// <summary>Adds a window, parenting it under this layer and raising it to the top — use
    /// <see cref="UiWindow.IsOpen"/> to hide it later rather than removing it, so the window stays in
    /// the stack across its open/close toggling within its lifetime.</summary>
    public UiWindow Add(UiWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        AddChild(window);
        _windows.Add(window);
        Raise(window);
        return window;
    }

    /// <summary>Brings <paramref name="window"/> to the top of the stack and makes it the focused
    /// window — <see cref="UpdatePointer"/>'s click-to-raise path does this implicitly, but it is
    /// exposed directly for a caller that wants to force it (e.g. a keyboard shortcut to focus a
    /// specific window) without simulating a pointer press first.</summary>
    public void Raise(UiWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Remove only succeeds for a window already in the stack, so raising an unknown window
        // sets focus without adding it.
        if (_windows.Remove(window))
        {
            _windows.Add(window);
            // Re-parenting (remove + re-add) reorders Children so the new last = drawn on top (the
            // UiElement convention) without breaking the detach/reparent invariants every other
            // subtree-touching path already relies on.
            RemoveChild(window);
            AddChild(window);
        }
        Focused = window;
        // Exactly one window carries the focus flag after this, the raised one.
        foreach (var w in _windows) w.IsFocusedWindow = ReferenceEquals(w, window);
    }

    /// <summary>Hit-tests every open window from topmost (last in stack) down, returning the first
    /// window whose <see cref="UiWindow.RegionAt"/> isn't <see cref="WindowRegion.None"/>, or
    /// <see langword="null"/> when the point misses every window entirely.</summary>
    public (UiWindow Window, WindowRegion Region)? WindowAt(UiVec2 point)
    {
        for (int i = _windows.Count - 1; i >= 0; i--)
        {
            var candidate = _windows[i];
            var region = candidate.RegionAt(point);
            if (region != WindowRegion.None) return (candidate, region);
        }
        return null;
    }

    /// <summary>Routes one frame's pointer state: hover tracking, click-to-raise, the close button
    /// and move/resize drags. Returns <see langword="true"/> while a drag is in flight, on the frame
    /// it ends, when a press was handled by window chrome, and — with no press this frame — while the
    /// pointer is over a window.</summary>
    public bool UpdatePointer(MouseState mouse, UiVec2 viewport)
    {
        ArgumentNullException.ThrowIfNull(mouse);
        var point = new UiVec2(mouse.X, mouse.Y);
        var isDown = mouse.IsDown(MouseButton.Left);

        UpdateHover(point);

        if (_active is not null)
        {
            // Release ends the drag on the first frame the button is up, without waiting for a
            // pressed edge.
            if (!isDown)
            {
                EndManipulation(viewport);
                return true;
            }
            Continue(point, viewport);
            return true;
        }

        if (!mouse.WasPressed(MouseButton.Left)) return IsOverAnyWindow(point);
        // A press that misses every window returns false so the host routes it elsewhere.
        if (WindowAt(point) is not ({ } window, var region)) return false;

        // Raising before the close and drag checks means any press on a window also focuses it.
        Raise(window);

        // Checked before edge resize so a close button overlapping a grip band still closes.
        if (window.CanClose && window.CloseRect.Contains(point))
        {
            window.RequestClose();
            return true;
        }

        if ((region & WindowRegion.AnyEdge) != 0 && window.IsResizable)
        {
            Begin(window, region, point);
            return true;
        }

        if (region == WindowRegion.Title && window.IsMovable)
        {
            Begin(window, WindowRegion.Title, point);
            return true;
        }

        return false;
    }

    /// <summary>Keeps every window inside <paramref name="viewport"/> — call after a viewport resize
    /// (or any layout change that could shrink the viewport out from under a window) so no window
    /// is left stranded entirely offscreen across such a change.</summary>
    public void ClampAll(UiVec2 viewport)
    {
        foreach (var window in _windows) window.ClampIntoView(viewport);
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        // The layer never hosts content of its own, only window children that occupy the screen space
        // like a floating desktop — so it reports <paramref name="available"/> straight back rather than
        // trying to wrap them. Visibility tracks IsOpen so a closed-but-retained window is skipped
        // entirely rather than measured/arranged/painted.
        foreach (var window in _windows)
        {
            // Closed windows are collapsed here so the element passes skip them while they stay in
            // the stack.
            window.Visibility = window.IsOpen ? Visibility.Visible : Visibility.Collapsed;
            if (window.IsOpen) window.Measure(context, available);
        }
        return available;
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        foreach (var window in _windows)
        {
            if (window.IsOpen) window.Arrange(window.VisibleFrame);
        }
    }

    /// <summary>Whether any open window lies under <paramref name="point"/>.</summary>
    private bool IsOverAnyWindow(UiVec2 point) => WindowAt(point) is not null;

    private void UpdateHover(UiVec2 point)
    {
        // During a drag the dragged window keeps its region even when the pointer leaves it, so
        // its hover styling holds.
        var drag = _active is null ? WindowAt(point) : (_active, _mode);
        foreach (var w in _windows)
        {
            w.PointerPosition = point;
            w.HoveredRegion = ReferenceEquals(w, drag?.Window) ? drag!.Value.Region : WindowRegion.None;
        }
    }

    private void Begin(UiWindow window, WindowRegion mode, UiVec2 point)
    {
        _active = window;
        _mode = mode;
        _grabPoint = point;
        // The frame snapshot is what ResizeBy and moves measure the total delta from.
        _grabFrame = window.Frame;
    }

    private void Continue(UiVec2 point, UiVec2 viewport)
    {
        if (_active is not { } window) return;
        var delta = new UiVec2(point.X - _grabPoint.X, point.Y - _grabPoint.Y);
        if (_mode == WindowRegion.Title)
        {
            // Moves from the snapshot, not the current frame, so snapping in one frame does not
            // drift later frames.
            window.Frame = _grabFrame.Offset(delta.X, delta.Y);
            // Snapping runs before clamping so the clamp has the final say.
            window.SnapToEdges(viewport, SnapDistance);
            window.ClampIntoView(viewport);
        }
        else
        {
            window.ResizeBy(_mode, delta, _grabFrame);
        }
    }

    private void EndManipulation(UiVec2 viewport)
    {
        if (_active is { } window)
        {
            // Pixel rounding runs only on release, so the window tracks the pointer smoothly
            // mid-drag.
            window.SnapToPixelGrid();
            window.ClampIntoView(viewport);
        }
        _active = null;
        _mode = WindowRegion.None;
    }
}
