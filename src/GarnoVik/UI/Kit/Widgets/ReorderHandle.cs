using GarnoVik.Core.Graphics;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Focus;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;

namespace GarnoVik.UI.Kit.Widgets;

/// <summary>
/// The grip on a reorderable row: six dots in two columns with an optional
/// label beneath. It carries nothing itself; the list it sits in does the
/// carrying and tells everything that changed place.
/// </summary>
public sealed class ReorderHandle : Control {
    /// <summary>Names the grip to keyboard users; empty draws the dots only.</summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>Smoothed highlight while hovered, focused or while its row is carried.</summary>
    private float _hot;

    public ReorderHandle(UiTheme theme) : base(theme) {
        Tooltip = "Drag to change the load order\nor press Enter, then the arrows";
    }

    /// <summary>
    /// Looked up on every use, so a handle moved to another list follows it.
    /// </summary>
    private ReorderList? List => FindAncestor<ReorderList>();

    /// <summary>True while this handle's row is being carried from the keyboard.</summary>
    public bool IsCarriedByKeys => List is { } list && list.IsCarriedByKeys && IsWithin(list.Carried);

    /// <summary>A press on the grip picks its row up outright.</summary>
    public override bool CapturesPointer(UiVec2 point) => List is { } list && list.BeginDrag(this, point);

    public override void PointerDragged(UiVec2 point) => List?.DragTo(point);

    public override void PointerReleased(UiVec2 point, bool cancelled) => List?.Drop(cancelled);

    /// <summary>Puts a keyboard-carried row back where it was; false when nothing of this list is carried.</summary>
    public bool CancelKeyboardMove() {
        if (!IsCarriedByKeys) return false;
        // IsCarriedByKeys has already confirmed a list, so List is not null here.
        List!.Drop(cancel: true);
        return true;
    }

    public override bool HandleNavigate(NavDirection direction) {
        if (!IsCarriedByKeys) return false;
        if (direction is NavDirection.Up or NavDirection.Down
            && List!.Step(direction == NavDirection.Up ? -1 : 1)) PlaySound("menu_high");
        return true;
    }

    protected override void OnActivate() {
        var list = List;
        if (list is null) return;
        // Enter toggles: the first press picks the row up and the second drops it where it now
        // stands.
        if (IsCarriedByKeys) list.Drop(cancel: false);
        else list.BeginKeyboardMove(this);
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
        => new(context.Px(44), context.Px(56));

    protected override void OnUpdate(float elapsedSeconds) {
        base.OnUpdate(elapsedSeconds);
        var toward = IsPointerOver || Visual.Focus > 0.5f || IsWithin(List?.Carried) ? 1f : 0f;
        // Exponential smoothing at rate 18 settles in about a sixth of a second whatever the frame
        // rate.
        _hot += (toward - _hot) * (1f - MathF.Exp(-elapsedSeconds * 18f));
    }

    protected override void OnDraw(UiPainter painter) {
        var context = painter.Context;
        var appear = Visual.Appear;
        // A keyboard-carried row shows full highlight at once rather than easing in.
        var lit = IsCarriedByKeys ? 1f : _hot;
        var resting = Bgra32.FromRgb(110, 112, 115);
        var ink = Interpolate.Lerp(resting, Theme.Accent, lit);
        var labelInk = Interpolate.Lerp(resting, Theme.Text, lit * 0.8f);
        var dot = context.Px(3);
        var gap = context.Px(5);
        var size = context.Px(16);
        var labelHeight = Label.Length > 0 ? Theme.Mono.LineHeight(size) + context.Px(6) : 0f;
        var blockHeight = dot * 3 + gap * 2;
        var top = Bounds.Center.Y - (blockHeight + labelHeight) * 0.5f;
        // Two columns of 3-pixel dots with a 5-pixel gap, centred horizontally as an 11-pixel-wide
        // block at scale 1.
        var left = Bounds.Center.X - (dot * 2 + gap) * 0.5f;
        for (var row = 0; row < 3; row++) {
            for (var column = 0; column < 2; column++) {
                var at = new UiRect(left + column * (dot + gap), top + row * (dot + gap), dot, dot);
                painter.FillRect(at, UiPalette.Fade(ink, appear));
            }
        }
        if (Label.Length > 0) {
            var width = UiPainter.MeasureLabel(Theme.Mono, Label, size, spacing: 0.08f);
            var origin = new UiVec2(Bounds.Center.X - width * 0.5f, top + blockHeight + context.Px(6));
            painter.DrawLabel(Theme.Mono, Label, origin, size, UiPalette.Fade(labelInk, appear), spacing: 0.08f);
        }
    }
}
