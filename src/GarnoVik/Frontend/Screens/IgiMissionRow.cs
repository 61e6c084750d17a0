/*
 * Defines a list row that shows its title indented from the left. A selected row gets a solid fill
 * with dark text. An unselected row gets a faint fill on hover or focus. Activation runs base
 * handling and then raises Activated. IsSelected is set from outside; the row itself never changes
 * it.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.UI;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Frontend.Screens;

public sealed class IgiMissionRow : Control
{
    private readonly UiTheme _theme;

    public IgiMissionRow(UiTheme theme, string title) : base(theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        _theme = theme;
        Title = title ?? string.Empty;
        Width = 760;
        Height = 52;
    }

    public event Action? Activated;

    /// <summary>
    /// Fixed at construction; a null title becomes an empty string.
    /// </summary>
    public string Title { get; }
    public bool IsSelected { get; set; }

    public override UiRect PointerBounds
    {
        get
        {
            if (!Bounds.IsEmpty)
                return Bounds.Inflate(new Thickness(6f, 4f));
            return Bounds;
        }
    }

    public override void Activate()
    {
        base.Activate();
        Activated?.Invoke();
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        // The fallbacks of 760 by 52 apply only when a caller sets Width or Height to NaN, and
        // they match the constructor defaults.
        float w = !float.IsNaN(Width) ? context.Px(Width) : context.Px(760f);
        float h = !float.IsNaN(Height) ? context.Px(Height) : context.Px(52f);
        return new UiVec2(w, h);
    }

    protected override void OnDraw(UiPainter painter)
    {
        var b = Bounds;
        if (b.IsEmpty) return;

        float fSize = painter.Context.Px(26);
        float indent = painter.Context.Px(14);
        // With a 52-unit row and a 26-unit font, the text top lands 13 units below the row top.
        float ty = b.Y + (b.Height - fSize) * 0.5f;

        if (IsSelected)
        {
            // Solid bright green box, dark green text
            painter.FillRect(b, Bgra32.FromRgb(55, 235, 95), UiBlend.Alpha);
            painter.DrawText(_theme.Heading, Title.AsSpan(), new UiVec2(b.X + indent, ty), fSize, Bgra32.FromRgb(10, 20, 12), UiBlend.Alpha);
        }
        else
        {
            // Hover and focus matter only for unselected rows, and press state is not considered
            // here.
            if (IsPointerOver || Visual.Focus > 0.05f)
            {
                painter.FillRect(b, Bgra32.FromRgba(60, 220, 95, 40), UiBlend.Alpha);
            }
            painter.DrawText(_theme.Heading, Title.AsSpan(), new UiVec2(b.X + indent, ty), fSize, Bgra32.FromRgb(75, 235, 115), UiBlend.Alpha);
        }
    }
}
