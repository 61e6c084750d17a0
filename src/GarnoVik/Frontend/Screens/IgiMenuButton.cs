/*
 * Defines a text button that draws its label centered in its bounds. The label uses a normal
 * colour, or a highlight look (tinted fill, outline, two faint offset copies, hover colour) while
 * pointed at, focused or pressed. Activation runs the base control's handling and then raises
 * Activated, which screens subscribe to for their actions. The pointer hit area is slightly larger
 * than the drawn box.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.UI;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Frontend.Screens;

public class IgiMenuButton : Control
{
    private readonly UiTheme _theme;
    public float TextSize { get; set; } = 32f;
    public Bgra32 NormalColor { get; set; } = Bgra32.FromRgb(75, 245, 115);
    public Bgra32 HoverColor { get; set; } = Bgra32.FromRgb(240, 255, 240);

    public IgiMenuButton(UiTheme theme, string text) : base(theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        _theme = theme;
        Text = text ?? string.Empty;
        Width = 620;
        Height = 68;
        TextSize = 32f;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
    }

    public event Action? Activated;

    public string Text { get; set; }

    /// <summary>
    /// Nearby clicks still hit because the box is inflated by a Thickness of 6 and 4. Empty bounds
    /// are returned as they are, so a control that has not been laid out gets a zero-size hit area.
    /// </summary>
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
        // Base activation runs before the Activated subscribers, so their actions see the control
        // after its own handling.
        base.Activate();
        Activated?.Invoke();
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        float w;
        // Auto width applies only when a caller sets Width to NaN, because the constructor sets
        // 620. The width is the text width plus 80 units, but never less than 500. For example,
        // text 450 wide gives max(500, 530) = 530.
        if (float.IsNaN(Width))
        {
            // Auto size to fit nicely
            var metrics = _theme.Heading.Measure(Text.AsSpan(), context.Px(TextSize));
            w = MathF.Max(context.Px(500f), metrics.X + context.Px(80f));
        }
        else w = context.Px(Width);

        // Auto height is 2.1 times the text size; at the default 32 that gives 67.2 units before
        // scaling.
        float h = !float.IsNaN(Height) ? context.Px(Height) : context.Px(TextSize * 2.1f);
        return new UiVec2(w, h);
    }

    protected override void OnDraw(UiPainter painter)
    {
        var b = Bounds;
        if (b.IsEmpty) return;

        // The 0.05 threshold means small Focus or Press values do not turn the highlight on.
        bool isHighlighted = IsPointerOver || Visual.Focus > 0.05f || Visual.Press > 0.05f;

        float fSize = painter.Context.Px(TextSize);
        var metrics = _theme.Heading.Measure(Text.AsSpan(), fSize);
        float tx = b.X + (b.Width - metrics.X) * 0.5f;
        // Vertical centering treats the font size as the text height. For a box 68 high and a size
        // of 32, the top of the text sits 18 below the box top.
        float ty = b.Y + (b.Height - fSize) * 0.5f;

        // The two glow copies are drawn 1 pixel above and 1 pixel below before the main text, so
        // the main text drawn last stays crisp on top of them.
        if (isHighlighted)
        {
            // Highlight fill
            painter.FillRect(b, Bgra32.FromRgba(78, 255, 120, 45), UiBlend.Alpha);
            painter.StrokeRect(b, painter.Context.Px(1.5f), Bgra32.FromRgb(78, 255, 120), UiBlend.Alpha);

            // Soft green glow above and below the text
            painter.DrawText(_theme.Heading, Text.AsSpan(), new UiVec2(tx, ty - 1f), fSize, Bgra32.FromRgba(78, 255, 120, 110), UiBlend.Alpha);
            painter.DrawText(_theme.Heading, Text.AsSpan(), new UiVec2(tx, ty + 1f), fSize, Bgra32.FromRgba(78, 255, 120, 110), UiBlend.Alpha);

            // Main text in the hover colour
            painter.DrawText(_theme.Heading, Text.AsSpan(), new UiVec2(tx, ty), fSize, HoverColor, UiBlend.Alpha);
        }
        else
        {
            painter.DrawText(_theme.Heading, Text.AsSpan(), new UiVec2(tx, ty), fSize, NormalColor, UiBlend.Alpha);
        }
    }
}
