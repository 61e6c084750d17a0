/*
 * Tracks which focusable descendant of a root element holds focus, and moves focus by direction,
 * by pointer position or to the first candidate. Candidates are descendants that implement
 * IFocusable and report CanFocus, taken in descendant order. Every change goes through Focus,
 * which clears the old element and then sets the new one.
 */
using FentaTec.UI.Layout;

namespace FentaTec.UI.Focus;

public sealed class FocusManager {
    private readonly UiElement _root;
    public FocusManager(UiElement root) {
        ArgumentNullException.ThrowIfNull(root);
        _root = root;
    }

    public IFocusable? Focused { get; private set; }

    public void Focus(IFocusable? target) {
        // Refocusing the current element does nothing, and so does asking for an element that
        // cannot focus. Null clears focus, and a sound plays only when focus passes from one
        // element to another.
        if (ReferenceEquals(target, Focused)) return;
        if (target is not null && !target.CanFocus) return;
        var moved = Focused is not null && target is not null;
        Focused?.SetFocused(false);
        Focused = target;
        Focused?.SetFocused(true);
        if (moved) _root.PlaySound("menu_high");
    }
    public bool FocusFirst() {
        // Keeps the current element if it can still focus. Otherwise it focuses the first
        // candidate, or returns false when there is none.
        if (Focused is { CanFocus: true }) return true;
        foreach (var candidate in Candidates()) {
            Focus(candidate);
            return true;
        }
        return false;
    }

    public void Validate() {
        // Drops focus without a sound when the element can no longer focus, which leaves nothing
        // focused.
        if (Focused is { CanFocus: false }) {
            Focused.SetFocused(false);
            Focused = null;
        }
    }

    public bool Move(NavDirection direction) {
        if (Focused is null) return FocusFirst();
        var origin = Focused.FocusBounds;
        var originCenter = origin.Center;
        IFocusable? best = null;
        var bestScore = float.PositiveInfinity;
        foreach (var candidate in Candidates()) {
            if (ReferenceEquals(candidate, Focused)) continue;
            var target = candidate.FocusBounds.Center;
            var dx = target.X - originCenter.X;
            var dy = target.Y - originCenter.Y;
            var primary = direction switch {
                NavDirection.Up => -dy,
                NavDirection.Down => dy,
                NavDirection.Left => -dx,
                _ => dx,
            };
            var orthogonal = direction is NavDirection.Up or NavDirection.Down ? MathF.Abs(dx) : MathF.Abs(dy);
            // Only candidates more than half a unit ahead in the chosen direction count.
            if (primary <= 0.5f) continue;
            // Sideways offset counts double. Moving Right, a candidate 100 ahead and in line
            // scores 100, while one 20 ahead and 50 aside scores 120, so the first wins. On a tie
            // the earlier candidate stays.
            var score = primary + orthogonal * 2f;
            if (score < bestScore) { bestScore = score; best = candidate; }
        }
        if (best is null) return false;
        Focus(best);
        return true;
    }

    public IFocusable? At(UiVec2 point) {
        IFocusable? setResult = null;
        foreach (var candidate in Candidates())
            if (candidate.PointerBounds.Contains(point)) setResult = candidate;
        return setResult;
    }
    public IFocusable? FocusAt(UiVec2 point) {
        var target = At(point);
        if (target is not null) Focus(target);
        return target;
    }
    private System.Collections.Generic.IEnumerable<IFocusable> Candidates() {
        foreach (var element in _root.Descendants())
            if (element is IFocusable focusable && focusable.CanFocus) yield return focusable;
    }
}
