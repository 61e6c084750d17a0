using System;
using System.Collections.Generic;
using System.Linq;

using FentaTec.Input;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Actions;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>
/// One entry of a menu: either a command (a title shared with a toolbar button and backed by
/// an <see cref="EditorAction"/>), a sub-menu (a title plus child entries drawn with a
/// chevron), or a separator. Immutable — its shown title, state and shortcut are read fresh
/// from its action on every paint.
/// </summary>
public sealed class MenuItem
{
    private MenuItem(string title)
    {
        Title = title;
    }

    /// <summary>Builds an item that is one command, titled, toggled and enabled by its <paramref name="action"/>.</summary>
    public static MenuItem For(EditorAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // The stored Title is the action's title at build time; painting uses ShownTitle, which
        // reads the action's current title.
        return new MenuItem(action.Title) { Action = action };
    }

    /// <summary>Builds an enabled item with no <see cref="EditorAction"/> — no toolbar button, no shortcut, never checked.</summary>
    public static MenuItem Command(string title, Action execute) => Command(title, execute, true);

    /// <summary>Builds an item with no <see cref="EditorAction"/> — no toolbar button, no shortcut, never checked.</summary>
    public static MenuItem Command(string title, Action execute, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(execute);
        return new MenuItem(title) { Execute = execute, Enabled = enabled };
    }

    /// <summary>Builds a sub-menu whose children are <paramref name="children"/>; <see cref="Enabled"/>/<see cref="Icon"/> are overridable with the init properties below.</summary>
    public static MenuItem Submenu(string title, IEnumerable<MenuItem> children)
    {
        ArgumentNullException.ThrowIfNull(children);
        // The children are copied once into a new list, so later changes to the source sequence do
        // not change the menu.
        return new MenuItem(title) { Children = [.. children] };
    }

    /// <summary>Gets the item's own title.</summary>
    public string Title { get; }

    /// <summary>The action this item runs, when it has one — its title, toggle state and enabled state are read from it.</summary>
    public EditorAction? Action { get; private init; }

    /// <summary>The delegate run when there is no <see cref="Action"/>; otherwise <see cref="Action"/> runs itself.</summary>
    public Action? Execute { get; private init; }

    /// <summary>The child entries of a sub-menu, or <see langword="null"/> for a leaf or a separator.</summary>
    public IReadOnlyList<MenuItem>? Children { get; private init; }

    /// <summary>Gets a value indicating whether this item is a separator.</summary>
    public bool IsSeparator { get; private init; }

    /// <summary>The item's enabled state when there is no <see cref="Action"/>; an action's own state always wins.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>The icon drawn in the item's icon well.</summary>
    public KitIcon Icon { get; init; }

    /// <summary>A horizontal separator line — shared, never hit or focusable.</summary>
    public static MenuItem Separator { get; } = new(string.Empty) { IsSeparator = true };

    /// <summary>Gets the title shown for this item — the action's <see cref="EditorAction.CurrentTitle"/> when it has one.</summary>
    public string ShownTitle => Action?.CurrentTitle ?? Title;

    /// <summary>Gets the keyboard-shortcut hint shown for this item, or <see langword="null"/> — the action's shortcut when it has one.</summary>
    public string? ShortcutText => Action?.Shortcut?.ToString();

    /// <summary>Gets a value indicating whether this item is enabled — always <see langword="false"/> for a separator.</summary>
    public bool IsEnabled => !IsSeparator && (Action?.IsEnabled ?? Enabled) && (Children is null || Children.Count > 0);

    /// <summary>Gets a value indicating whether this item's action is toggled on — <see langword="false"/> with no action.</summary>
    public bool IsChecked => Action?.Checked == true;

    /// <summary>Gets the icon shown for this item — its <see cref="Icon"/>.</summary>
    public KitIcon ShownIcon => Icon;

    /// <summary>Runs this item — the action when it has one, else <see cref="Execute"/>.</summary>
    public void Invoke()
    {
        if (Action is { } action)
        {
            action.TryExecute();
        }
        else
        {
            // An item with neither an action nor a delegate, such as a sub-menu or separator, does
            // nothing here.
            Execute?.Invoke();
        }
    }
}

/// <summary>
/// The panel a <see cref="MenuBar"/> title — or a parent <see cref="MenuItem"/> — opens: a
/// column of clickable rows and separators. The highlight follows the pointer and the arrow
/// keys; choosing a leaf invokes it, and choosing a sub-menu opens the next panel beside it.
/// </summary>
public sealed class MenuPopup : Popup
{
    private readonly IReadOnlyList<MenuItem> _items;
    private MenuPopup? _submenu;
    private int _highlight = -1;

    /// <summary>Initializes a new instance of the <see cref="MenuPopup"/> class.</summary>
    public MenuPopup(EditorTheme theme, IReadOnlyList<MenuItem> items) : base(theme)
    {
        ArgumentNullException.ThrowIfNull(items);
        _items = items;
    }

    /// <summary>Gets the entries listed, top to bottom.</summary>
    public IReadOnlyList<MenuItem> Items => _items;

    /// <summary>Gets the row currently highlighted, or <c>-1</c> for none.</summary>
    public int Highlight => _highlight;

    private float Pad => Theme.Px(4);

    private float SeparatorHeight => Theme.Px(9);

    /// <summary>Opens <paramref name="items"/> as a popup with its top-left corner at <paramref name="at"/>, closing every other.</summary>
    public static MenuPopup OpenAt(EditorRoot root, UiVec2 at, IReadOnlyList<MenuItem> items)
    {
        ArgumentNullException.ThrowIfNull(root);
        var popup = new MenuPopup(root.Theme, items)
        {
            Anchor = new UiRect(at.X, at.Y, 0, 0),
            Placement = PopupPlacement.At,
        };
        // Any open menu or context menu closes first, so only one chain of popups is shown at a
        // time.
        root.CloseAllPopups();
        root.ShowPopup(popup);
        return popup;
    }

    /// <summary>Gets the index of the row under <paramref name="point"/> (screen-space), or <c>-1</c> for none.</summary>
    public int IndexAt(UiVec2 point)
    {
        if (!Bounds.Contains(point))
        {
            return -1;
        }

        var y = Bounds.Y + Pad;
        for (var i = 0; i < _items.Count; i++)
        {
            var height = RowHeightOf(i);
            // Rows are walked from the top, so only the lower bound is tested; points in the
            // bottom pad fall through to -1.
            if (point.Y < y + height)
            {
                // A point over a separator hits nothing, so hovering or releasing there neither
                // moves the highlight nor chooses.
                return _items[i].IsSeparator ? -1 : i;
            }

            y += height;
        }

        return -1;
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        var titleWidth = 0f;
        var shortcutWidth = 0f;
        var height = Pad * 2;
        for (var index = 0; index < _items.Count; index++)
        {
            var item = _items[index];
            height += RowHeightOf(index);
            if (item.IsSeparator)
            {
                continue;
            }

            // Widths come from ShownTitle, which an action can change, so the measured width
            // follows the action's current title.
            titleWidth = MathF.Max(titleWidth, Theme.Font.MeasureWidth(item.ShownTitle, Theme.TextSize));
            if (item.ShortcutText is { } shortcut)
            {
                shortcutWidth = MathF.Max(shortcutWidth, Theme.SmallFont.MeasureWidth(shortcut, Theme.SmallTextSize));
            }
        }

        // Width is icon well, widest title, gap, widest shortcut and right margin, at least 180
        // px; for example a title of 100 and shortcut of 40 give 28 + 100 + 32 + 40 + 20 = 220.
        var width = MathF.Max(Theme.Px(28) + titleWidth + Theme.Px(32) + shortcutWidth + Theme.Px(20), Theme.Px(180));
        return new UiVec2(width, height);
    }

    protected internal override void OnPointerMove(in PointerEvent e)
    {
        var hit = IndexAt(e.Position);
        // The highlight only moves onto a hit row, so leaving the rows or crossing a separator
        // keeps the last highlight and any open submenu.
        if (hit >= 0 && hit != _highlight)
        {
            // Hovering opens a sub-menu row's panel at once, but keyboard steps pass openSubmenu
            // false and wait for Right.
            SetHighlight(hit, openSubmenu: true);
        }
    }

    protected internal override bool OnPointerDown(in PointerEvent e)
    {
        // A press inside the popup is always handled here; the choice is made on release.
        return true;
    }

    protected internal override void OnPointerUp(in PointerEvent e)
    {
        var hit = IndexAt(e.Position);
        if (hit >= 0)
        {
            Choose(hit);
        }
    }

    protected internal override bool OnKeyDown(in KeyEvent e)
    {
        // The submenu takes the keys only while it has a highlight and is still among the root's
        // popups; a submenu opened by hovering has no highlight, so arrow keys stay with this
        // panel until Right or a choice moves the highlight in.
        if (_submenu is { Highlight: >= 0 } submenu && Root?.Popups.Contains(submenu) == true)
        {
            // A submenu is open and one of its rows is keyed into — it owns the keyboard
            // (and hands it on to its own open submenu, recursively).
            return submenu.OnKeyDown(e);
        }

        switch (e.Key)
        {
            case KeyCode.Down:
                SetHighlight(Step(1), openSubmenu: false);
                return true;

            case KeyCode.Up:
                SetHighlight(Step(-1), openSubmenu: false);
                return true;

            case KeyCode.Right when _highlight >= 0 && _items[_highlight].Children is not null:
                // Right on a sub-menu row opens it and highlights its first row, which hands it
                // the keyboard per the check above; the first row can be a separator or disabled.
                OpenSubmenu(_highlight)?.SetHighlight(0, openSubmenu: false);
                return true;

            // Left only closes panels that a MenuPopup owns; a top-level menu or context menu
            // ignores it.
            case KeyCode.Left when Owner is MenuPopup:
                Close();
                return true;

            case KeyCode.Enter when _highlight >= 0:
            case KeyCode.Space when _highlight >= 0:
                Choose(_highlight);
                return true;

            default:
                return false;
        }
    }

    protected override void OnDraw(UiPainter painter)
    {
        base.OnDraw(painter);

        var y = Bounds.Y + Pad;
        for (var index = 0; index < _items.Count; index++)
        {
            var item = _items[index];
            var height = RowHeightOf(index);
            var row = new UiRect(Bounds.X + Pad, y, Bounds.Width - (Pad * 2), height);
            y += height;

            if (item.IsSeparator)
            {
                painter.FillRect(
                    new UiRect(row.X + Theme.Px(8), MathF.Round(row.Center.Y), row.Width - Theme.Px(16), Theme.Hairline),
                    Theme.Border);
                continue;
            }

            var enabled = item.IsEnabled;
            // A disabled row is never filled even when highlighted, though hover can still set it
            // as the highlight.
            if (index == _highlight && enabled)
            {
                EditorDraw.Fill(painter, Theme, row, Theme.Selection);
            }

            var foreground = enabled ? Theme.Text : Theme.TextDisabled;
            var iconWell = new UiRect(row.X, row.Y, Theme.Px(24), row.Height);

            // A toggled-on item draws a check in place of its icon.
            if (item.IsChecked)
            {
                KitIcons.Draw(painter, KitIcon.Check, iconWell.Center, Theme.Px(12), Theme.Accent);
            }
            else
            {
                EditorDraw.Icon(painter, Theme, item.ShownIcon, iconWell, enabled ? Theme.Icon : Theme.TextDisabled);
            }

            EditorDraw.Label(
                painter,
                Theme,
                item.ShownTitle,
                new UiRect(iconWell.Right, row.Y, row.Width - iconWell.Width, row.Height),
                foreground,
                fit: false);

            // A sub-menu row draws a chevron and never a shortcut hint.
            if (item.Children is not null)
            {
                painter.DrawChevron(
                    new UiVec2(row.Right - Theme.Px(10), row.Center.Y),
                    Theme.Px(4),
                    UiDirection.Right,
                    Theme.Hairline * 1.5f,
                    foreground);
            }
            else if (item.ShortcutText is { } shortcut)
            {
                var width = Theme.SmallFont.MeasureWidth(shortcut, Theme.SmallTextSize);
                // The hint is centred vertically by its own line height and rounded to a whole
                // pixel.
                var baseline = MathF.Round(row.Y + ((row.Height - Theme.SmallFont.LineHeight(Theme.SmallTextSize)) * 0.5f));
                painter.DrawText(
                    Theme.SmallFont,
                    shortcut,
                    new UiVec2(row.Right - Theme.Px(8) - width, baseline),
                    Theme.SmallTextSize,
                    Theme.TextMuted);
            }
        }
    }

    private float RowHeightOf(int index) => _items[index].IsSeparator ? SeparatorHeight : Theme.RowHeight;

    /// <summary>
    /// Rows are summed from the top each call; the rect spans the full popup width, pads included,
    /// so a submenu anchors to the panel's edge.
    /// </summary>
    private UiRect RowRect(int index)
    {
        var top = Bounds.Y + Pad;
        for (var i = 0; i < index; i++)
        {
            top += RowHeightOf(i);
        }

        return new UiRect(Bounds.X, top, Bounds.Width, RowHeightOf(index));
    }

    /// <summary>Steps the highlight by <paramref name="direction"/> over enabled rows, skipping separators; <c>-1</c> if none qualifies.</summary>
    private int Step(int direction)
    {
        // Trying at most Count rows visits each row once, so a menu with no enabled row ends the
        // loop and returns -1 instead of spinning.
        for (var attempt = 1; attempt <= _items.Count; attempt++)
        {
            // With nothing highlighted, Up starts from row 0 so the first attempt lands on the
            // last row; Down starts from -1 so the first attempt lands on row 0.
            var from = direction < 0 && _highlight < 0 ? 0 : _highlight;
            // Both modulo steps wrap in either direction: with 5 items, from 0 stepping -1 gives
            // ((0 - 1) % 5 + 5) % 5 = 4, where a single % would give -1.
            var next = ((from + (direction * attempt)) % _items.Count + _items.Count) % _items.Count;
            if (_items[next].IsEnabled)
            {
                return next;
            }
        }

        return -1;
    }

    /// <summary>Sets the highlight; closes any open submenu of a different row first, then (optionally) opens the new row's own.</summary>
    private void SetHighlight(int index, bool openSubmenu)
    {
        _highlight = index;

        // The open submenu is kept when the new row owns the same child list, compared by
        // reference, so moving the highlight onto the row that opened it does not close and reopen
        // it.
        if (_submenu is { } current && (index < 0 || !ReferenceEquals(current.Items, _items[index].Children)))
        {
            current.Close();
            _submenu = null;
        }

        if (openSubmenu && index >= 0)
        {
            OpenSubmenu(index);
        }
    }

    /// <summary>Opens (or re-shows) the sub-menu of row <paramref name="index"/>, or returns <see langword="null"/> for a leaf.</summary>
    private MenuPopup? OpenSubmenu(int index)
    {
        var children = _items[index].Children;
        // A disabled parent opens nothing; this includes a sub-menu with no children, which
        // IsEnabled reports as disabled.
        if (children is null || !_items[index].IsEnabled || Root is not { } root)
        {
            return null;
        }

        // The cached submenu is reused only if it still shows these children and is still among
        // the root's popups; one closed from elsewhere is rebuilt rather than returned.
        if (_submenu is not null && ReferenceEquals(_submenu.Items, children) && root.Popups.Contains(_submenu))
        {
            return _submenu;
        }

        _submenu = new MenuPopup(Theme, children)
        {
            Owner = this,
            Anchor = RowRect(index),
            Placement = PopupPlacement.Right,
        };
        root.ShowPopup(_submenu);
        return _submenu;
    }

    /// <summary>Invokes row <paramref name="index"/>, or opens its sub-menu — disabled rows and separators are ignored.</summary>
    private void Choose(int index)
    {
        var item = _items[index];
        if (!item.IsEnabled)
        {
            return;
        }

        if (item.Children is not null)
        {
            OpenSubmenu(index)?.SetHighlight(0, openSubmenu: false);
            return;
        }

        // Every popup closes before the item runs, so an action that opens its own popup is not
        // closed straight away.
        Root?.CloseAllPopups();
        item.Invoke();
    }
}

/// <summary>
/// The application's menu bar: a strip of titled menus, each opening its <see cref="MenuPopup"/>
/// below its title when clicked (and snapping to a neighbour's menu as the pointer slides
/// across while one is already open).
/// </summary>
public sealed class MenuBar : EditorElement
{
    private readonly List<(string Title, IReadOnlyList<MenuItem> Items)> _menus = [];
    private MenuPopup? _open;
    private int _openIndex = -1;

    /// <summary>Initializes a new instance of the <see cref="MenuBar"/> class.</summary>
    public MenuBar(EditorTheme theme) : base(theme)
    {
    }

    /// <summary>Gets or sets the muted text shown at the bar's trailing edge, or <see langword="null"/> for none.</summary>
    public string? Caption { get; set; }

    /// <summary>Appends a titled menu; returns <see langword="this"/>.</summary>
    public MenuBar Add(string title, IReadOnlyList<MenuItem> items)
    {
        _menus.Add((title, items));
        return this;
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        // In an unbounded layout the bar asks for no width and takes what the parent gives.
        var width = float.IsFinite(available.X) ? available.X : 0;
        return new UiVec2(width, Theme.MenuBarHeight);
    }

    protected internal override bool OnPointerDown(in PointerEvent e)
    {
        var index = TitleAt(e.Position);
        // Only a left press on a title opens its menu; other buttons and presses off the titles go
        // unhandled.
        if (index < 0 || e.Button != Input.PointerButton.Left)
        {
            return false;
        }

        Open(index);
        // The press is reported unhandled even after opening the menu.
        return false;
    }

    protected internal override void OnPointerMove(in PointerEvent e)
    {
        // With a menu already open, sliding across the bar swaps to the hovered title's menu.
        var index = TitleAt(e.Position);
        // Swapping happens only while this bar's popup is still among the root's popups, so after
        // a menu closes, hovering the bar does not reopen one.
        if (_open is not null && Root?.Popups.Contains(_open) == true && index >= 0 && index != _openIndex)
        {
            Open(index);
        }
    }

    protected override void OnDraw(UiPainter painter)
    {
        // The bar's chrome strip, edged with a hairline at its bottom.
        painter.FillRect(Bounds, Theme.Chrome);
        painter.FillRect(
            new UiRect(Bounds.X, Bounds.Bottom - Theme.Hairline, Bounds.Width, Theme.Hairline),
            Theme.Border);

        var open = _open is not null && Root?.Popups.Contains(_open) == true;
        for (var index = 0; index < _menus.Count; index++)
        {
            var title = TitleRect(index);
            if (open && index == _openIndex)
            {
                EditorDraw.Fill(painter, Theme, title.Deflate(new Thickness(0, Theme.Px(3))), Theme.Selection);
            }
            else if (IsPointerOver && title.Contains(Root?.PointerPosition ?? default))
            {
                EditorDraw.Fill(painter, Theme, title.Deflate(new Thickness(0, Theme.Px(3))), Theme.Hover);
            }

            EditorDraw.Label(painter, Theme, _menus[index].Title, title.Deflate(new Thickness(Theme.Px(9), 0)), Theme.Text, fit: false);
        }

        if (Caption is { } caption)
        {
            var width = Theme.Font.MeasureWidth(caption, Theme.TextSize);
            EditorDraw.Label(
                painter,
                Theme,
                caption,
                new UiRect(Bounds.Right - width - Theme.Padding, Bounds.Y, width, Bounds.Height),
                Theme.TextMuted,
                fit: false);
        }
    }

    private void Open(int index)
    {
        if (Root is not { } root)
        {
            return;
        }

        // Closing all popups first drops the previous menu and its submenus before the new one
        // opens.
        root.CloseAllPopups();
        _openIndex = index;
        var title = TitleRect(index);
        _open = new MenuPopup(Theme, _menus[index].Items)
        {
            Anchor = new UiRect(title.X, Bounds.Bottom, title.Width, 0),
        };
        root.ShowPopup(_open);
    }

    private UiRect TitleRect(int index)
    {
        var x = Bounds.X + Theme.Px(4);
        for (var i = 0; i < index; i++)
        {
            x += TitleWidth(i);
        }

        return new UiRect(x, Bounds.Y, TitleWidth(index), Bounds.Height);
    }

    private float TitleWidth(int index) =>
        MathF.Ceiling(Theme.Font.MeasureWidth(_menus[index].Title, Theme.TextSize)) + Theme.Px(18) + 1;

    private int TitleAt(UiVec2 point)
    {
        for (var index = 0; index < _menus.Count; index++)
        {
            if (TitleRect(index).Contains(point))
            {
                return index;
            }
        }

        return -1;
    }
}
