/*
 * Turns horizontal pointer drags and left/right navigation into rotation amounts in radians,
 * raised through Turned. Capturing the pointer records a starting X, each drag reports the change
 * since the last X, and release clears it. A hint is drawn at the bottom-right only while the area
 * is focused, hovered or being dragged.
 */
using FentaTec.UI.Drawing;
using FentaTec.UI.Focus;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

public sealed class TurnArea : Control
{
    /// <summary>
    /// Each navigation press turns by π/6.
    /// </summary>
    private const float StepRadians = (float)(Math.PI / 6.0);
    public event Action<float>? Turned;
    private float? _lastX;
    public TurnArea(UiTheme theme, string hint) : base(theme) => HintText = (hint ?? string.Empty).ToUpperInvariant();
    public string HintText { get; }
    public override bool CapturesPointer(UiVec2 point)
    {
        // Always captures the pointer, and records X so the first drag has a reference point.
        _lastX = point.X;
        return true;
    }

    public override void PointerDragged(UiVec2 point)
    {
        // Nothing is raised when there is no reference X, when the width is zero (which would
        // divide by zero), or when X has not moved.
        if (_lastX is float last && Bounds.Width > 0f && point.X != last)
        {
            // The change is a fraction of the width times a full turn. For example, a 100-pixel
            // drag on a 400-pixel area gives 0.25 × τ = π/2, so dragging across the full width
            // turns once.
            Turned?.Invoke((point.X - last) / Bounds.Width * MathF.Tau);
        }

        _lastX = point.X;
    }

    public override void PointerReleased(UiVec2 point, bool cancelled) { _lastX = null; }
    public override bool HandleNavigate(NavDirection direction)
    {
        float turn = direction switch
        {
            NavDirection.Left => -StepRadians,
            NavDirection.Right => StepRadians,
            _ => 0f
        };
        // Returns false for any direction other than left or right, reporting it as unhandled.
        if (turn == 0f)
        {
            return false;
        }

        Turned?.Invoke(turn);
        return true;
    }
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;
    protected override void OnDraw(UiPainter painter)
    {
        // A drag in progress keeps the hint visible even after the pointer leaves the area.
        float hot = Math.Max(Visual.Focus, (IsPointerOver || _lastX is not null) ? 1f : 0f);
        if (hot <= 0f || HintText.Length == 0)
        {
            return;
        }

        var layout = painter.Context;
        float size = layout.Px(11f);
        float width = UiPainter.MeasureLabel(Theme.Mono, HintText, size, 0.28f);
        var origin = new UiVec2(Bounds.Right - width, Bounds.Bottom - Theme.Mono.LineHeight(size) - layout.Px(14f));
        // The hint's alpha is the muted text alpha scaled by hot.
        painter.DrawLabel(Theme.Mono, HintText, origin, size, Theme.TextMuted.WithAlpha((byte)(Theme.TextMuted.A * hot)),
            0.28f);
    }
}
