using FentaTec.UI.Layout;
using EditorDraw = FentaTec.UI.Editor.Theme.EditorDraw;

namespace FentaTec.UI.Editor.Input;

/// <summary>An element shown above the window content — a menu, a dropdown list, a context
/// menu, a modal form: the root owns the open ones and routes input to them topmost
/// first.</summary>
public abstract class Popup : EditorElement
{
    /// <summary>Creates a popup over <paramref name="theme"/>.</summary>
    protected Popup(Theme.EditorTheme theme) : base(theme)
    {
    }

    /// <summary>The window-space rectangle the placement anchors on: the opening element's
    /// bounds for a menu or dropdown, the pointer for a context menu.</summary>
    public UiRect Anchor { get; set; }

    /// <summary>The strategy that positions the popup against its anchor and the
    /// viewport.</summary>
    public PopupPlacement Placement { get; set; }

    /// <summary>The popup that opened this one — a submenu's parent menu — or null; closing
    /// the owner through <see cref="EditorRoot.ClosePopup"/> closes this one too.</summary>
    public Popup? Owner { get; set; }

    /// <summary>The popup's frame as last placed.</summary>
    public UiRect Frame { get; private set; }

    /// <summary>Whether a press that closes this popup, as the topmost one, is absorbed by
    /// the dismissal rather than also reaching what lies beneath it.</summary>
    public virtual bool SwallowsDismissingPress => true;

    /// <summary>Whether presses outside the open popups are absorbed while this popup is
    /// open, keeping it and the popups beneath it.</summary>
    public virtual bool IsModal => false;

    /// <summary>Places the popup over its anchor and the viewport, stores the frame, and
    /// returns it.</summary>
    internal UiRect Place(UiVec2 size, UiVec2 viewport)
    {
        // Frame is stored so that later code can read where the popup was actually placed, which
        // may differ from its anchor.
        Frame = Layout.PopupLayout.Place(Anchor, Placement, size, viewport);
        return Frame;
    }

    /// <summary>Closes this popup — removes it, and any popup it owns, from the root.
    /// Nothing when it is no longer open.</summary>
    public void Close() => Root?.ClosePopup(this);

    /// <summary>Raised when the root closes this popup, whatever the cause — an item picked,
    /// Escape, a press outside.</summary>
    public event Action<Popup>? Closed;

    /// <summary>
    /// Closed is raised by the root only after the popup has been removed, so handlers see it as
    /// already closed.
    /// </summary>
    internal void RaiseClosed() => Closed?.Invoke(this);

    protected override void OnDraw(UiPainter painter)
    {
        EditorDraw.Shadow(painter, Theme, Bounds);
        EditorDraw.Frame(painter, Theme, Bounds, Theme.Popup, Theme.BorderStrong);
    }
}
