/*
 * Defines a panel that paints a filled, bordered box, an optional title band and then its
 * children. Each axis of its size comes from an explicit Width or Height scaled by Px, and falls
 * back to the base panel's measurement when that value is NaN. A title that is not empty adds a
 * divider at HeaderHeight with the title centered above it. The band does not reserve space for
 * children, so content needs its own top margin to clear it.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.UI;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Frontend.Screens;

public class IgiTacticalFrame : Panel
{
    private readonly UiTheme _theme;
    public float HeaderHeight { get; set; } = 48f;
    public Bgra32 BorderColor { get; set; } = Bgra32.FromRgb(60, 225, 95);
    public Bgra32 BackgroundColor { get; set; } = Bgra32.FromRgba(8, 16, 10, 240);

    public IgiTacticalFrame(UiTheme theme, string title = "")
    {
        ArgumentNullException.ThrowIfNull(theme);
        _theme = theme;
        Title = title;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
    }

    public string Title { get; set; }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        // Let the panel dictate its own fixed width/height
        var size = base.MeasureContent(context, available);
        // The two axes are independent. A fixed Width with a NaN Height keeps the scaled width and
        // uses the measured content height.
        float w = !float.IsNaN(Width) ? context.Px(Width) : size.X;
        float h = !float.IsNaN(Height) ? context.Px(Height) : size.Y;
        return new UiVec2(w, h);
    }

    protected override void OnDraw(UiPainter painter)
    {
        var b = Bounds;
        if (b.IsEmpty) return;

        // 1. Dark tactical chassis fill
        painter.FillRect(b, BackgroundColor, UiBlend.Alpha);

        // 2. Main 2px glowing border
        float strokeW = painter.Context.Px(2.0f);
        painter.StrokeRect(b, strokeW, BorderColor, UiBlend.Alpha);

        // 3. Header divider and centered banner text
        if (!string.IsNullOrEmpty(Title))
        {
            // The divider uses the same scaled stroke width and colour as the outer border.
            float h = painter.Context.Px(HeaderHeight);
            var p1 = new UiVec2(b.X, b.Y + h);
            var p2 = new UiVec2(b.Right, b.Y + h);
            painter.StrokeSoft(p1, p2, strokeW, BorderColor, UiBlend.Alpha);

            float fSize = painter.Context.Px(24);
            var metrics = _theme.Heading.Measure(Title.AsSpan(), fSize);
            float tx = b.X + (b.Width - metrics.X) * 0.5f;
            // With HeaderHeight at 48 and a 24-unit font, the title top sits 12 units below the
            // frame top, centering it in the band.
            float ty = b.Y + (h - fSize) * 0.5f;

            painter.DrawText(_theme.Heading, Title.AsSpan(), new UiVec2(tx, ty), fSize, Bgra32.White, UiBlend.Alpha);
        }

        // 4. Render children inside
        base.OnDraw(painter);
    }
}
