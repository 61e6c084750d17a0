using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;

namespace FentaTec.Host.DevTools;

/// <summary>
/// One entry in a <see cref="ContextMenu"/>.
/// </summary>
/// <param name="Label">What is drawn.</param>
/// <param name="Invoke">What running the entry does.</param>
/// <param name="IsEnabled">A disabled entry is drawn in the muted text colour
/// and does nothing when activated.</param>
public readonly record struct ContextMenuItem(string Label, Action Invoke, bool IsEnabled = true);

/// <summary>
/// A one-level popup menu of actions, anchored at a point.
///
/// The entries are supplied at <see cref="Open"/> time -- the inspector knows
/// which tab it is on and whether something is selected, and a menu that
/// rebuilt its own list would have to ask back. The pure half (what the menu
/// is showing, where an item is) is testable with no painter to draw into.
/// </summary>
public sealed class ContextMenu
{
    /// <summary>
    /// Used both as the inset of the rows and as the border stroke width, so hit-testing and
    /// drawing agree on where row 0 begins.
    /// </summary>
    private const float Padding = 1f;

    private readonly List<ContextMenuItem> _items = new();

    /// <summary>
    /// Whether the menu is on screen. Opening replaces any previous entries,
    /// so there is never more than one menu.
    /// </summary>
    public bool IsOpen { get; private set; }

    /// <summary>
    /// Where the menu is drawn, after placement kept it on screen. Empty until
    /// the menu has been drawn once.
    /// </summary>
    public UiRect Bounds { get; private set; }

    public IReadOnlyList<ContextMenuItem> Items => _items;

    /// <summary>
    /// The row under the pointer, for the caller's hover highlight; -1 when the
    /// pointer is off the menu. Written by the owning window, which is the one
    /// that owns the pointer.
    /// </summary>
    public int HoveredIndex { get; set; } = -1;

    /// <summary>
    /// Anchors a menu at a point. Nothing is open, and nothing is drawn, for an
    /// empty list.
    /// </summary>
    public void Open(UiVec2 at, IEnumerable<ContextMenuItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        _items.Clear();
        _items.AddRange(items);

        // Anchor and hover are reset even for an empty list, leaving the menu closed with no stale
        // highlight.
        Anchor = at;
        HoveredIndex = -1;
        IsOpen = _items.Count > 0;
    }

    public void Close()
    {
        IsOpen = false;
        HoveredIndex = -1;
        _items.Clear();
    }

    /// <summary>
    /// Where the menu was asked for, for the caller to compare against where it
    /// was actually placed.
    /// </summary>
    public UiVec2 Anchor { get; private set; }

    /// <summary>
    /// Which item a point falls on, or -1 for none.
    /// </summary>
    public int ItemAt(UiVec2 point, float rowHeight)
    {
        // Bounds is only set by Draw, so a menu opened but not yet drawn hits nothing.
        if (!IsOpen || Bounds.IsEmpty || !Bounds.Contains(point))
        {
            return -1;
        }

        // Clamped to at least 1 so a zero or negative row height cannot divide by zero. With
        // Bounds.Y 100, Padding 1 and rowHeight 20, a point at Y 142 gives (142-100-1)/20 = 2.05,
        // row 2.
        var index = (int)((point.Y - Bounds.Y - Padding) / MathF.Max(1f, rowHeight));
        // The padding strip at the bottom, and anything past the last row, falls outside the item
        // range and gives -1.
        return index >= 0 && index < _items.Count ? index : -1;
    }

    /// <summary>
    /// Activates an item, closing the menu first so running it can leave
    /// without leaving a menu behind. False for an invalid or disabled index.
    /// </summary>
    public bool Invoke(int index)
    {
        if (index < 0 || index >= _items.Count || !_items[index].IsEnabled)
        {
            return false;
        }

        // Copied out before Close clears the list, which would otherwise lose the entry.
        Action action = _items[index].Invoke;

        Close();
        // The action runs with the menu already closed, so it may reopen the menu with new entries
        // without those being cleared afterwards.
        action();
        return true;
    }

    /// <summary>
    /// Draws the menu. Draws nothing when closed or empty.
    /// </summary>
    public void Draw(UiPainter painter, DevConsoleTheme theme, UiVec2 viewport)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(theme);

        if (!IsOpen || _items.Count == 0)
        {
            // Cleared so ItemAt cannot hit-test against where a previous menu was drawn.
            Bounds = UiRect.Empty;
            return;
        }

        var rowHeight = theme.RowHeight;

        var width = MathF.Round(theme.Cell * 18f);
        // Padding on top and bottom: three rows of 20 give 62.
        var height = MathF.Round(rowHeight * _items.Count + Padding * 2f);

        // Placed from a zero-size rect at the anchor, so the menu sits below the point and is
        // moved to stay inside the viewport.
        UiRect bounds = PopupLayout.Place(
            new UiRect(Anchor.X, Anchor.Y, 0f, 0f),
            PopupPlacement.Below,
            new UiVec2(width, height),
            viewport);

        Bounds = bounds;

        painter.FillRect(bounds, theme.Ui.SurfaceRaised, UiBlend.Alpha);
        painter.StrokeRect(bounds, Padding, theme.Ui.Border, UiBlend.Alpha);

        for (var i = 0; i < _items.Count; i++)
        {
            ContextMenuItem item = _items[i];

            var row = new UiRect(
                bounds.X + Padding,
                MathF.Round(bounds.Y + Padding + i * rowHeight),
                bounds.Width - Padding * 2f,
                rowHeight);

            // A disabled entry is never highlighted, even under the pointer, matching Invoke
            // refusing it.
            if (i == HoveredIndex && item.IsEnabled)
            {
                painter.FillRect(row, theme.Ui.Selection, UiBlend.Alpha);
            }

            painter.DrawText(
                theme.BodyFont,
                item.Label.AsSpan(),
                new UiVec2(
                    MathF.Round(row.X + theme.Unit * 2f),
                    MathF.Round(row.Y + (row.Height - theme.BodyFont.LineHeight(theme.BodySize)) * 0.5f)),
                theme.BodySize,
                item.IsEnabled ? theme.Ui.Text : theme.Ui.TextDisabled,
                UiBlend.Alpha);
        }
    }
}
