using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit;

/// <summary>
/// Kit-level drawing helpers: shapes and effects built from the public <see cref="UiPainter"/>.
///
/// Measurement lives on <see cref="LayoutContext"/> and anything that draws takes a painter —
/// the two never mix.
/// </summary>
public static class KitDraw
{
    /// <summary>
    /// Draws a mono uppercase eyebrow label in the theme accent colour; returns the
    /// top-left of the drawn run.
    /// </summary>
    public static UiVec2 Eyebrow(UiPainter painter, UiTheme theme, string text, UiVec2 topLeft, float size = 12f, Bgra32? color = null, float tracking = 0.3f)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(theme);
        return painter.DrawLabel(theme.Mono, text.AsSpan(), topLeft, painter.Context.Px(size), color ?? theme.Accent, tracking);
    }

    /// <summary>
    /// Measures a keyboard-shortcut glyph or key name in device pixels; mono, uppercase,
    /// optionally wrapped in a cap box. This is measure-only, see
    /// <see cref="KitDraw.KeyCap"/> for the drawing counterpart.
    /// </summary>
    public static UiVec2 MeasureKeyCap(LayoutContext context, UiTheme theme, string key, float size = 0f)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(theme);
        size = KeyCapSize(theme, size);
        var px = context.Px(size);
        var textWidth = IsArrows(key) ? key.Length * ArrowWidth(px) : theme.Mono.MeasureWidth(key.AsSpan(), px);
        // In the compact theme the box hugs the text, with 7 px of padding per side and 3 px above
        // and below. The large theme also enforces a minimum cap of 2.2 × 2 sizes.
        if (!theme.Large)
            return new UiVec2(textWidth + context.Px(14f), theme.Mono.LineHeight(px) + context.Px(6f));
        return new UiVec2(
            MathF.Max(context.Px(size * 2.2f), textWidth + context.Px(14f)),
            MathF.Max(context.Px(size * 2f), theme.Mono.LineHeight(px) + context.Px(6f)));
    }

    /// <summary>
    /// Draws a keyboard-shortcut glyph or key name, mono, uppercase, optionally wrapped
    /// in a cap box; returns its rectangle.
    /// </summary>
    public static UiRect KeyCap(UiPainter painter, UiTheme theme, string key, UiVec2 topLeft, KeyCapStyle style = KeyCapStyle.Footer, float size = 0f)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(theme);
        var context = painter.Context;
        size = KeyCapSize(theme, size);
        // The size is already positive here, so KeyCapSize inside MeasureKeyCap returns it
        // unchanged.
        var box = MeasureKeyCap(context, theme, key, size);
        var rect = new UiRect(topLeft.X, topLeft.Y, box.X, box.Y);
        if (!theme.Large)
        {
            painter.StrokeRect(rect, context.Px(1f),
                UiPalette.White(style == KeyCapStyle.Footer ? 0.22f : 0.18f));
            var px = context.Px(size);
            var ink = style == KeyCapStyle.Footer ? theme.Text : theme.TextMuted;
            if (IsArrows(key))
            {
                var glyphWidth = ArrowWidth(px);
                // The 7 px inset matches half of the 14 px horizontal padding added in
                // MeasureKeyCap.
                var glyphX = rect.X + context.Px(7f);
                foreach (var arrow in key)
                {
                    DrawArrow(painter, new UiRect(glyphX, rect.Y, glyphWidth, rect.Height), arrow, px, ink);
                    glyphX += glyphWidth;
                }
            }
            else
            {
                var position = new UiVec2(rect.X + context.Px(7f), UiRowStyle.CenterY(theme.Mono, px, rect));
                painter.DrawText(theme.Mono, key.AsSpan(), position, px, ink);
            }
            return rect;
        }

        var onAccent = style == KeyCapStyle.OnAccent;
        var stroke = onAccent ? UiPalette.InkAt(0.55f) : UiPalette.White(0.38f);
        painter.FillRect(rect, onAccent ? UiPalette.InkAt(0.08f) : UiPalette.White(0.07f));
        painter.StrokeRect(rect, context.Px(1f), stroke);
        // This 2 px bar, in the stroke colour, makes the bottom edge heavier than the other three.
        painter.FillRect(new UiRect(rect.X, rect.Bottom - context.Px(2f), rect.Width, context.Px(2f)), stroke);
        var glyphPx = context.Px(size);
        var glyphInk = onAccent ? theme.OnAccent : theme.Text;
        // This width must use the same formula as MeasureKeyCap, or the centred glyphs would drift
        // inside the box.
        var glyphWidth2 = IsArrows(key) ? (key.Length * ArrowWidth(glyphPx)) : theme.Mono.MeasureWidth(key.AsSpan(), glyphPx);
        var x = rect.X + ((rect.Width - glyphWidth2) * 0.5f);
        if (IsArrows(key))
        {
            var glyphWidth = ArrowWidth(glyphPx);
            var glyphX = x;
            foreach (var arrow in key)
            {
                DrawArrow(painter, new UiRect(glyphX, rect.Y, glyphWidth, rect.Height), arrow, glyphPx, glyphInk);
                glyphX += glyphWidth;
            }
        }
        else
        {
            // The text is nudged up by half a pixel so it sits optically centred above the thicker
            // bottom bar.
            painter.DrawText(theme.Mono, key.AsSpan(), new UiVec2(x, UiRowStyle.CenterY(theme.Mono, glyphPx, rect) - context.Px(0.5f)), glyphPx, glyphInk);
        }
        return rect;
    }

    /// <summary>
    /// A size of zero or less selects the theme default: 12 for the large theme, 11 otherwise.
    /// </summary>
    private static float KeyCapSize(UiTheme theme, float size) => size > 0f ? size : theme.Large ? 12f : 11f;

    /// <summary>
    /// An empty key is not treated as arrows, so it takes the text path and measures as an empty
    /// run. Any non-arrow character sends the whole key to the text path.
    /// </summary>
    private static bool IsArrows(string key) => key.Length > 0 && key.All(static c => c is '←' or '↑' or '→' or '↓');

    private static float ArrowWidth(float px) => px * 0.9f;

    private static void DrawArrow(UiPainter painter, UiRect cell, char arrow, float px, Bgra32 ink)
    {
        var half = px * 0.42f;
        var headReach = px * 0.28f;
        // The stroke never drops below 1 px, so arrows stay visible at small sizes.
        var stroke = MathF.Max(1f, px * 0.11f);
        var center = cell.Center;
        // Callers only pass arrow characters, because IsArrows gates every call. Any other
        // character would be drawn as a right arrow.
        var (direction, perpendicular) = arrow switch
        {
            '↑' => (new UiVec2(0f, -1f), new UiVec2(1f, 0f)),
            '↓' => (new UiVec2(0f, 1f), new UiVec2(1f, 0f)),
            '←' => (new UiVec2(-1f, 0f), new UiVec2(0f, 1f)),
            _ => (new UiVec2(1f, 0f), new UiVec2(0f, 1f)),
        };
        var tip = new UiVec2(center.X + direction.X * half, center.Y + direction.Y * half);
        var tail = new UiVec2(center.X - direction.X * half, center.Y - direction.Y * half);
        painter.StrokeLine(tail, tip, stroke, ink);
        // The head point is pulled back along the shaft. The two barbs then spread sideways from
        // it by the same reach, which gives 45° wings.
        var head = new UiVec2(tip.X - direction.X * headReach, tip.Y - direction.Y * headReach);
        painter.StrokeLine(tip, new UiVec2(head.X + perpendicular.X * headReach, head.Y + perpendicular.Y * headReach), stroke, ink);
        painter.StrokeLine(tip, new UiVec2(head.X - perpendicular.X * headReach, head.Y - perpendicular.Y * headReach), stroke, ink);
    }

    /// <summary>
    /// Draws a row of progress segments from the left; returns the total pixel width.
    /// </summary>
    public static float Segments(UiPainter painter, UiVec2 topLeft, int filled, int total, float width, float height, float gap, Bgra32 accent)
    {
        ArgumentNullException.ThrowIfNull(painter);
        var context = painter.Context;
        var w = context.Px(width);
        var h = context.Px(height);
        var g = context.Px(gap);
        for (var i = 0; i < total; i++)
        {
            var rect = new UiRect(topLeft.X + (i * (w + g)), topLeft.Y, w, h);
            // A filled count above total fills every segment, and a count of zero or less fills
            // none.
            painter.FillRect(rect, i < filled ? accent : UiPalette.White(0.14f));
        }
        // This must match SegmentsWidth. For example, 3 segments of width 10 with a gap of 4 give
        // 38 at scale 1. A total of zero or less draws nothing and returns 0.
        return total > 0 ? total * w + ((total - 1) * g) : 0f;
    }

    /// <summary>Measures <see cref="Segments"/> without drawing.</summary>
    public static float SegmentsWidth(LayoutContext context, int total, float width, float gap)
    {
        ArgumentNullException.ThrowIfNull(context);
        return total > 0 ? total * context.Px(width) + ((total - 1) * context.Px(gap)) : 0f;
    }

    /// <summary>
    /// Draws a pill label right-aligned at <paramref name="topRight"/>, filled with
    /// <paramref name="fill"/> when given and outlined otherwise; returns its rectangle.
    /// </summary>
    public static UiRect Pill(UiPainter painter, UiTheme theme, string text, UiVec2 topRight, Bgra32? fill, Bgra32 ink, float size = 10f)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(theme);
        var context = painter.Context;
        var px = context.Px(size);
        // The tracking of 0.22 here must equal the value passed to DrawLabel below, or the text
        // would overflow the pill.
        var width = UiPainter.MeasureLabel(theme.Mono, text.AsSpan(), px, 0.22f) + context.Px(16f);
        var height = theme.Mono.LineHeight(px) + context.Px(6f);
        // The pill grows leftward from topRight, so its right edge stays fixed whatever the text
        // length.
        var rect = new UiRect(topRight.X - width, topRight.Y, width, height);
        if (fill.HasValue)
            painter.FillRect(rect, fill.Value);
        else
            painter.StrokeRect(rect, context.Px(1f), ink);
        painter.DrawLabel(theme.Mono, text.AsSpan(), new UiVec2(rect.X + context.Px(8f), UiRowStyle.CenterY(theme.Mono, px, rect)), px, ink, 0.22f);
        return rect;
    }

    /// <summary>
    /// Draws the theme's glass backdrop panel in a rect; the tint, blur and border default to the theme.
    /// A <paramref name="radius"/> above zero, in interface units, rounds its corners.
    /// </summary>
    public static void Glass(UiPainter painter, UiTheme theme, UiRect rect, Bgra32? tint = null, float? blur = null, Bgra32? border = null, float radius = 0f)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(theme);
        var edge = border ?? theme.Border;
        if (radius > 0f)
        {
            Span<UiVec2> outline = stackalloc UiVec2[RoundedCornerPoints * 4];
            RoundedOutline(rect, painter.Context.Px(radius), outline);
            painter.DrawBackdrop(outline, painter.Context.Px(blur ?? theme.GlassBlur), tint ?? theme.Panel);
            if (edge.A > 0)
                painter.StrokePolygon(outline, painter.Context.Px(1f), edge);
            return;
        }
        // The blur is given in interface units and scaled, so the glass reads the same in every
        // mode.
        painter.DrawBackdrop(rect, painter.Context.Px(blur ?? theme.GlassBlur), tint ?? theme.Panel);
        // A border with zero alpha skips the stroke entirely.
        if (edge.A > 0)
            painter.StrokeRect(rect, painter.Context.Px(1f), edge);
    }

    /// <summary>Points on each quarter-circle corner of a rounded glass outline.</summary>
    private const int RoundedCornerPoints = 6;

    /// <summary>
    /// Fills <paramref name="points"/> with the convex outline of <paramref name="rect"/> with its
    /// corners rounded by <paramref name="radius"/> (at most half the shorter side), clockwise from
    /// the top-left corner.
    /// </summary>
    private static void RoundedOutline(UiRect rect, float radius, Span<UiVec2> points)
    {
        var r = MathF.Min(radius, MathF.Min(rect.Width, rect.Height) * 0.5f);
        ReadOnlySpan<UiVec2> centres =
        [
            new(rect.X + r, rect.Y + r),
            new(rect.Right - r, rect.Y + r),
            new(rect.Right - r, rect.Bottom - r),
            new(rect.X + r, rect.Bottom - r),
        ];
        var n = 0;
        for (var corner = 0; corner < 4; corner++)
        {
            // Each corner sweeps a quarter turn, starting where the previous side ends: the
            // top-left from π (its left side) to 3π/2 (its top side), and so on clockwise.
            var start = MathF.PI + (corner * MathF.PI * 0.5f);
            for (var i = 0; i < RoundedCornerPoints; i++)
            {
                var angle = start + (i * MathF.PI * 0.5f / (RoundedCornerPoints - 1));
                points[n++] = new UiVec2(centres[corner].X + (MathF.Cos(angle) * r), centres[corner].Y + (MathF.Sin(angle) * r));
            }
        }
    }

    /// <summary>
    /// Draws a full-bleed background vignette: a dark horizontal mask plus a vertical darkening
    /// gradient, both composited onto whatever was drawn so far. <see cref="VignetteStyle.Menu"/>
    /// adds a faint accent glow right of centre; <see cref="VignetteStyle.Launcher"/> darkens
    /// the mask slightly and drops the glow.
    /// </summary>
    public static void Vignette(UiPainter painter, UiRect rect, VignetteStyle style = VignetteStyle.Menu, bool glow = true)
    {
        ArgumentNullException.ThrowIfNull(painter);
        var launcher = style == VignetteStyle.Launcher;
        ReadOnlySpan<UiGradientStop> mask =
        [
            new(0f, UiPalette.InkAt(launcher ? 0.94f : 0.92f)),
            new(launcher ? 0.42f : 0.38f, UiPalette.InkAt(launcher ? 0.6f : 0.55f)),
            new(launcher ? 0.75f : 0.7f, UiPalette.InkAt(launcher ? 0.2f : 0.15f)),
            new(1f, UiPalette.InkAt(launcher ? 0.55f : 0.45f)),
        ];
        // The horizontal mask goes down first and the vertical gradient composites on top of it,
        // so the top and bottom edges end up darkest.
        painter.FillGradient(rect, mask);

        ReadOnlySpan<UiGradientStop> verticalStops =
        [
            new(0f, UiPalette.InkAt(launcher ? 0.9f : 0.85f)),
            new(launcher ? 0.2f : 0.18f, UiPalette.InkAt(0f)),
            new(0.6f, UiPalette.InkAt(0f)),
            new(1f, UiPalette.InkAt(launcher ? 0.92f : 0.9f)),
        ];
        painter.FillGradient(rect, verticalStops, UiGradientDirection.Vertical);

        // The Launcher style never draws the glow, even when glow is true.
        if (glow && !launcher)
        {
            var glowCenter = new UiVec2(rect.X + (rect.Width * 0.65f), rect.Y + (rect.Height * 0.45f));
            ReadOnlySpan<UiGradientStop> glowStops =
            [
                new(0f, UiPalette.AccentAt(0.06f)),
                new(1f, UiPalette.AccentAt(0f)),
            ];
            painter.FillRadialGradient(
                rect,
                glowCenter,
                new UiVec2(rect.Width * 0.65f * 0.7778175f, rect.Height * 0.55f * 0.7778175f),
                glowStops);
        }
    }

    /// <summary>
    /// Draws a <paramref name="font"/> run at eight offsets on a ring plus the glyph on top,
    /// so the text gets a soft halo. <paramref name="trackingEm"/> is applied to every layer,
    /// so tracked title callers keep their per-character spacing.
    /// </summary>
    public static void BlurredText(UiPainter painter, UiFont font, string text, UiVec2 topLeft, float sizePx, Bgra32 color, float trackingEm, float blurPx)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(font);
        // Blur below half a pixel would barely move the ring, so one crisp layer is drawn instead
        // of nine.
        if (blurPx < 0.5f)
        {
            // No blur requested; draw the text crisp in a single layer.
            painter.DrawLabel(font, text.AsSpan(), topLeft, sizePx, color, trackingEm);
            return;
        }
        // Faint offset ring plus a core that keeps most of the alpha.
        var amount = Math.Clamp(blurPx / 10f, 0f, 1f);
        var core = (byte)(color.A * (1f - 0.6f * amount));
        // Each of the eight ring layers gets a small share of the alpha taken from the core. For
        // example, with A = 255 and blurPx = 5, amount is 0.5, so the core gets 178 and each ring
        // layer gets 17. The byte casts truncate, so very faint colours can leave the ring at zero
        // alpha.
        var wash = (byte)(color.A * 0.6f * amount / 4.4f);
        for (var i = 0; i < 8; i++)
        {
            var angle = i * MathF.Tau / 8f;
            var offset = new UiVec2(
                MathF.Cos(angle) * blurPx * 0.6f,
                MathF.Sin(angle) * blurPx * 0.6f);
            painter.DrawLabel(font, text.AsSpan(), topLeft + offset, sizePx, color.WithAlpha(wash), trackingEm);
        }
        // The core is drawn last so that it sits above every offset layer.
        painter.DrawLabel(font, text.AsSpan(), topLeft, sizePx, color.WithAlpha(core), trackingEm);
    }

    /// <summary>
    /// Draws the menu's focus sweep: a faint accent band travelling from one edge of the
    /// screen to the other, with an additive glow and a bright line at its centre.
    /// <paramref name="progress"/> is the sweep position in [0, 1]; <paramref name="opacity"/>
    /// scales every layer and skips the whole effect when near zero. Distances are scaled
    /// through the painter's context so the sweep reads the same in every UI mode.
    /// </summary>
    public static void Sweep(UiPainter painter, UiRect screen, float progress, float opacity)
    {
        ArgumentNullException.ThrowIfNull(painter);
        // Near-zero opacity skips all three layers rather than drawing invisible fills.
        if (opacity <= 0.002f)
            return;
        var context = painter.Context;
        var bandWidth = context.Px(420f);
        // Progress 0 places the band entirely left of the screen and progress 1 places it entirely
        // right, so the sweep enters and leaves fully. For example, with a screen width of 1920, a
        // band width of 420 and progress 0.5, bandLeft is 750.
        var bandLeft = screen.X - bandWidth + ((screen.Width + bandWidth) * progress);
        // This is the band centre, always half a band right of bandLeft. In the example above it
        // is 960, the middle of the screen.
        var accentX = screen.X - (bandWidth * 0.5f) + ((screen.Width + bandWidth) * progress);
        ReadOnlySpan<UiGradientStop> bandStops =
        [
            new(0f, UiPalette.AccentAt(0f)),
            new(0.5f, UiPalette.AccentAt(0.22f * opacity)),
            new(1f, UiPalette.AccentAt(0f)),
        ];
        painter.FillGradient(new UiRect(bandLeft, screen.Y, bandWidth, screen.Height), bandStops, UiGradientDirection.Horizontal);
        var glowWidth = context.Px(28f);
        ReadOnlySpan<UiGradientStop> glowStops =
        [
            new(0f, UiPalette.AccentAt(0f)),
            new(0.5f, UiPalette.AccentAt(0.6f * opacity)),
            new(1f, UiPalette.AccentAt(0f)),
        ];
        painter.FillGradient(
            new UiRect(accentX - glowWidth, screen.Y, glowWidth * 2f, screen.Height),
            glowStops,
            UiGradientDirection.Horizontal,
            UiBlend.Additive);
        // This is a 2 px line centred on accentX, matching the midpoints of the band and the glow.
        painter.FillRect(new UiRect(accentX - context.Px(1f), screen.Y, context.Px(2f), screen.Height), UiPalette.AccentAt(opacity));
    }
}
