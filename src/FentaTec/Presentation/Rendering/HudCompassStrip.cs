/*
 * Draws a heading compass strip centred at the top of the layout's safe area: a baseline that
 * fades at both ends, tick marks every 10 degrees, a diamond marker with a three-digit heading
 * readout, and cardinal and intercardinal labels. Everything on the strip sits within 50 degrees
 * either side of the heading.
 */
namespace FentaTec.Presentation.Rendering;

using System;
using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

public static class HudCompassStrip
{
    public static void Draw(UiPainter painter, LayoutContext context, UiTheme type, float headingRadians)
    {
        // The strip is 320 scaled pixels wide, or 26% of the safe width if that is narrower.
        float width = MathF.Min(context.Px(320), context.SafeRect.Width * 0.26f);
        float centerX = context.SafeRect.X + (context.SafeRect.Width * 0.5f);
        float left = centerX - width * 0.5f;
        float top = context.SafeRect.Y + context.Px(12);
        float lineY = top + context.Px(30);
        var heading = RemasteredHudPresentation.HeadingDegrees(headingRadians);
        // The double modulo maps negative or wrapped headings into 0..359, so -4.6 rounds to -5
        // and reads 355, and 359.6 rounds to 360 and reads 000.
        int headingInt = ((int)MathF.Round(heading) % 360 + 360) % 360;

        Span<UiGradientStop> stops =
        [
            new UiGradientStop(0f, UiPalette.White(0f)),
            new UiGradientStop(0.2f, UiPalette.White(0.18f)),
            new UiGradientStop(0.8f, UiPalette.White(0.18f)),
            new UiGradientStop(1f, UiPalette.White(0f)),
        ];
        painter.FillGradient(new UiRect(left, lineY, width, context.Px(1)), stops, UiGradientDirection.Horizontal);

        // First tick is the lowest multiple of 10 at or above heading - 50; with heading 123 that
        // is ceiling(7.3) * 10 = 80, and the loop draws 80..170.
        float startTick = MathF.Ceiling((heading - 50f) / 10f) * 10f;
        for (float degrees = startTick; degrees <= heading + 50f; degrees += 10f)
        {
            // Degrees stay unwrapped for positioning; only this normalized copy decides whether a
            // tick is major (every 30 degrees).
            int normalized = ((int)degrees % 360 + 360) % 360;
            // 100 degrees span the full width, so an offset of 50 lands on the strip's edge.
            float tickX = centerX + (degrees - heading) / 100f * width;
            bool major = normalized % 30 == 0;
            float tickHeight = context.Px(major ? 7 : 3);
            // Fade is 1 at the centre and 0 at ±50; doubling and clamping keeps the inner half
            // fully opaque, so an offset of 40 gives alpha 0.4.
            float edgeFade = 1f - MathF.Abs((degrees - heading) / 50f);
            painter.FillRect(
                new UiRect(tickX - context.Px(0.5f), lineY, context.Px(1), tickHeight),
                UiPalette.Fade(Muted, (major ? 0.8f : 0.4f) * Math.Clamp(edgeFade * 2f, 0f, 1f)));
        }

        painter.FillDiamond(new UiVec2(centerX, lineY), context.Px(7), Accent);
        var readout = $"{headingInt:000}";
        float readoutFont = context.Px(14);
        float readoutWidth = UiPainter.MeasureLabel(type.Mono, readout.AsSpan(), readoutFont, 0f);
        painter.DrawLabel(
            type.Mono,
            readout.AsSpan(),
            new UiVec2(centerX - readoutWidth * 0.5f, top + context.Px(4)),
            readoutFont,
            Text,
            0f);

        for (int cardinal = 0; cardinal < 360; cardinal += 45)
        {
            // Wrapping delta into -180..180 handles the 0/360 seam, so N at heading 350 gets delta
            // 10, not -350.
            float delta = cardinal - heading;
            if (delta > 180f)
            {
                delta -= 360f;
            }
            else if (delta < -180f)
            {
                delta += 360f;
            }

            if (MathF.Abs(delta) > 50f)
            {
                continue;
            }

            string label = CompassCardinal(cardinal);
            bool major = cardinal % 90 == 0;
            float fontSize = context.Px(major ? 16 : 13);
            float labelWidth = UiPainter.MeasureLabel(type.Heading, label.AsSpan(), fontSize, 0f);
            float alpha = Math.Clamp((1f - MathF.Abs(delta) / 50f) * 2f, 0f, 1f);
            painter.DrawLabel(
                type.Heading,
                label.AsSpan(),
                new UiVec2(centerX + delta / 100f * width - labelWidth * 0.5f, lineY + context.Px(12)),
                fontSize,
                UiPalette.Fade(major ? Text : Muted, alpha),
                0f);
        }
    }

    /// <summary>
    /// Draw only passes multiples of 45 below 360, so each call it makes gets a label.
    /// </summary>
    private static string CompassCardinal(int degrees)
        => degrees switch
        {
            0 => "N",
            45 => "NE",
            90 => "E",
            135 => "SE",
            180 => "S",
            225 => "SW",
            270 => "W",
            315 => "NW",
            _ => string.Empty
        };

    private static Bgra32 Text => UiPalette.Text;
    private static Bgra32 Muted => UiPalette.TextSecondary;
    private static Bgra32 Accent => UiPalette.Accent;
}
