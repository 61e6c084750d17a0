using System;
using System.Collections.Generic;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Actions;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>A strip of toolbar widgets. Commands are <see cref="EditorAction"/>s; separators and flexible space
/// are part of the layout, so a toolbar never tracks positions by hand.</summary>
public sealed class Toolbar : EditorElement
{
    /// <summary>
    /// Shared marker object for flexible space; it is compared by reference and never added as a
    /// child, measured or arranged.
    /// </summary>
    static readonly UiElement Spring = new Canvas();
    /// <summary>
    /// A null entry is a separator.
    /// </summary>
    readonly List<UiElement?> _items = [];
    /// <summary>
    /// Width given to each spring by the last arrange pass.
    /// </summary>
    float _springWidth;

    public Toolbar(EditorTheme theme) : base(theme) { }

    public Button Add(EditorAction action, KitIcon icon, bool showText = false)
    {
        ArgumentNullException.ThrowIfNull(action);
        var button = new Button(Theme, showText ? action.Title : string.Empty, icon) { Style = ButtonStyle.Flat, Action = action, IsToggle = action.IsChecked is not null };
        Add(button);
        return button;
    }

    public void Add(UiElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        _items.Add(element);
        AddChild(element);
    }

    public void AddSeparator() => _items.Add(null);

    public void AddSpring() => _items.Add(Spring);

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        foreach (UiElement? item in _items)
            if (item is not null && item != Spring) item.Measure(context, new UiVec2(float.PositiveInfinity, Theme.ControlHeight));
        return new UiVec2(float.IsFinite(available.X) ? available.X : 0, Theme.ToolbarHeight);
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        float gap = Theme.Px(2);
        float fixedWidth = 0;
        int springs = 0;
        foreach (UiElement? item in _items)
        {
            // A separator takes 13 DIPs; an element takes its width plus the gap after it.
            fixedWidth += item is null ? Theme.Px(13) : item == Spring ? 0 : item.DesiredSize.X + gap;
            springs += item == Spring ? 1 : 0;
        }
        // The space left is shared evenly among the springs and never goes below zero, so an
        // overfull toolbar overflows to the right.
        float spring = _springWidth = springs > 0 ? MathF.Max(0, contentRect.Width - Theme.Padding * 2 - fixedWidth) / springs : 0;
        float x = contentRect.X + Theme.Padding, y = MathF.Round(contentRect.Y + (contentRect.Height - Theme.ControlHeight) * 0.5f);
        foreach (UiElement? item in _items)
        {
            if (item is null) { x += Theme.Px(13); continue; }
            if (item == Spring) { x += spring; continue; }
            item.Arrange(new UiRect(MathF.Round(x), y, item.DesiredSize.X, Theme.ControlHeight));
            x += item.DesiredSize.X + gap;
        }
    }

    protected override void OnDraw(UiPainter painter)
    {
        painter.FillRect(Bounds, Theme.Chrome);
        painter.FillRect(new UiRect(Bounds.X, Bounds.Bottom - Theme.Hairline, Bounds.Width, Theme.Hairline), Theme.Border);
        float x = Bounds.X + Theme.Padding, gap = Theme.Px(2);
        foreach (UiElement? item in _items)
        {
            // Repeats the arrange walk to place each separator line in the middle of its 13 DIP
            // slot. Springs add the width given to them by the last arrange, so these lines line
            // up with the arranged buttons.
            if (item is null) { painter.FillRect(new UiRect(MathF.Round(x + Theme.Px(6)), Bounds.Y + Theme.Px(9), Theme.Hairline, Bounds.Height - Theme.Px(18)), Theme.Border); x += Theme.Px(13); continue; }
            x += item == Spring ? _springWidth : item.DesiredSize.X + gap;
        }
    }
}
