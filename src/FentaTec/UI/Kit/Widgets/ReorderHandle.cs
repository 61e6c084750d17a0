using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Focus;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

/// <summary>The grip on a row of a <see cref="ReorderList"/>: three rungs in a column.</summary>
/// <remarks>This is what the eye is told to grab - and it is the focusable thing, so the keyboard
/// can reach it, and Enter lifts or drops its row.</remarks>
public sealed class ReorderHandle : Control {
    private float _hot;
    public string Label { get; set; } = string.Empty;

    public ReorderHandle(UiTheme theme) : base(theme) {
        Tooltip = "Drag to change the load order\nor press Enter, then the arrows";
    }

    private ReorderList? List => FindAncestor<ReorderList>();
    /// <summary>
    /// True only when this handle's own row is the one held by the keyboard, not some other row.
    /// </summary>
    public bool IsCarriedByKeys => List is { IsCarriedByKeys: true } host && IsWithin(host.Carried);

    // Pressing the grip lifts its row; dragging carries it; releasing drops it, or puts it back when cancelled.
    public override bool CapturesPointer(UiVec2 point) => List is { } host && host.BeginDrag(this, point);
    public override void PointerDragged(UiVec2 point) => List?.DragTo(point);
    public override void PointerReleased(UiVec2 point, bool cancelled) => List?.Drop(cancelled);

    /// <summary>Put a row carried by the keyboard back where it was lifted. False when nothing is carried.</summary>
    public bool CancelKeyboardMove() {
        // Ignores pointer drags, so Escape cannot cancel a drag through this path.
        if (!IsCarriedByKeys) return false;
        List!.Drop(cancel: true);
        return true;
    }

    public override bool HandleNavigate(NavDirection direction) {
        if (!IsCarriedByKeys) return false;
        if (direction is NavDirection.Up or NavDirection.Down)
            if (List!.Step(direction == NavDirection.Up ? -1 : 1)) PlaySound("menu_high");
        // A carried row keeps the arrows even when a step is refused, so focus does not leave the
        // row mid-move.
        return true;   // The arrows _belong_ to a carried row, even against a wall.
    }

    protected override void OnActivate() {
        var host = List; if (host is null) return;
        // Enter toggles: a second press drops the row in its current slot.
        if (IsCarriedByKeys) host.Drop(cancel: false);
        else host.BeginKeyboardMove(this);
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
        => new(context.Px(44f), context.Px(56f));   // A touch-sized grip.

    protected override void OnUpdate(float elapsedSeconds) {
        base.OnUpdate(elapsedSeconds);
        var goal = IsPointerOver || Visual.Focus > 0.5f || IsWithin(List?.Carried) ? 1f : 0f;
        // Exponential ease toward hot at rate 18 per second, independent of frame rate.
        _hot += (goal - _hot) * (1f - System.MathF.Exp(-elapsedSeconds * 18f));
    }

    protected override void OnDraw(UiPainter painter) {
        var c = painter.Context;
        var appear = Visual.Appear;
        // A keyboard-held grip shows full accent at once, skipping the ease.
        var warmth = IsCarriedByKeys ? 1f : _hot;
        var rest = Bgra32.FromRgb(0x6E, 0x70, 0x73);
        var inkColor = Interpolate.Lerp(rest, Theme.Accent, warmth);
        var textColor = Interpolate.Lerp(rest, Theme.Text, warmth * 0.8f);

        // The rungs: three rows of two marks.
        var rung = c.Px(3f); var gap = c.Px(5f);
        var size = c.Px(16f);
        var label = Label.Length > 0 ? Theme.Mono.LineHeight(size) + c.Px(6f) : 0f;
        var height = rung * 3f + gap * 2f;
        // The rungs and the optional label are centred together as one block.
        var top = Bounds.Center.Y - (height + label) * 0.5f;
        var left = Bounds.Center.X - (rung * 2f + gap) * 0.5f;
        for (var row = 0; row < 3; row++)
            for (var column = 0; column < 2; column++)
                painter.FillRect(new UiRect(left + column * (rung + gap), top + row * (rung + gap), rung, rung),
                    UiPalette.Fade(inkColor, appear));

        if (Label.Length > 0) {
            var width = UiPainter.MeasureLabel(Theme.Mono, Label, size, 0.08f);
            painter.DrawLabel(Theme.Mono, Label,
                new UiVec2(Bounds.Center.X - width * 0.5f, top + height + c.Px(6f)), size,
                UiPalette.Fade(textColor, appear), 0.08f);
        }
    }
}
