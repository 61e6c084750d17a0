using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Hud.Remastered.Widgets;

/// <summary>
/// The glass surface: a tinted, frosted panel with the theme's angular cut,
/// hairline edges and a top glint. Every widget draws its ground through this,
/// so the whole HUD has one material rather than a different one per element.
/// </summary>
public static class HudPanel
{
    /// <summary>The frost taken from whatever the scene has drawn behind a panel.</summary>
    public const float BlurSigma = 20f;

    /// <summary>
    /// Draws a panel over an already positioned, already sized rectangle.
    /// </summary>
    /// <param name="context">The pass being drawn into.</param>
    /// <param name="rect">The design-space footprint.</param>
    /// <param name="opacity">Whole-panel opacity, 0..1.</param>
    public static void Draw(HudDrawContext context, UiRect rect, float opacity = 1f)
    {
        ArgumentNullException.ThrowIfNull(context);

        // This overload only unpacks the context. Both overloads draw the same material.
        Draw(context.Painter, context.Theme, context.DesignScale, context.Seconds, rect, opacity);
    }

    /// <summary>
    /// Draws a panel with an explicitly supplied painter. Exists so the
    /// message feed and the couple of custom readouts share the material
    /// without sharing the whole context.
    /// </summary>
    public static void Draw(UiPainter painter, HudTheme theme, float scale, float seconds, UiRect rect,
        float opacity = 1f)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(theme);

        // An empty rectangle or a non-positive opacity draws nothing at all, including no frost.
        if (rect.IsEmpty || opacity <= 0f)
        {
            return;
        }

        var motifs = theme.Motifs;
        var palette = theme.Palette;
        float cut = motifs.CornerSize * scale;
        // The square style cuts only two opposite corners (top-left and bottom-right). Every other
        // style cuts all four.
        var cornered = motifs.Corner == HudCorner.Cut
            ? UiCorners.TopLeft | UiCorners.BottomRight
            : UiCorners.All;

        // Eight is the most the outline can need: two points per cut corner with all four cut.
        Span<UiVec2> outline = stackalloc UiVec2[8];
        int count = Outline(rect, cut, cornered, outline);
        ReadOnlySpan<UiVec2> path = outline[..count];

        // The frost first, so the tint and the glass read over the blur.
        painter.DrawBackdrop(path, BlurSigma, HudDrawContext.Fade(palette.Glass, opacity));

        // A cold light off the top edge, then the rim on top of it.
        painter.FillPolygon(path, HudDrawContext.Fade(Bgra32.White, 0.07f * opacity));
        // The gradient covers the bounding rectangle rather than the cut path, so it also spans
        // the triangles outside the cut corners.
        painter.FillGradient(rect, [
            new UiGradientStop(0f, HudDrawContext.Fade(palette.Highlight, 0.16f * opacity)),
            new UiGradientStop(0.45f, HudDrawContext.Fade(palette.Primary, 0.05f * opacity)),
            new UiGradientStop(1f, HudDrawContext.Fade(palette.Primary, 0f)),
        ], UiGradientDirection.Vertical);

        // The hairline is at least one pixel at any scale. The glint and its margin are measured
        // from this same width.
        float line = MathF.Max(1f, motifs.Hairline * scale);
        painter.StrokePolygon(path, line, HudDrawContext.Fade(palette.Primary, 0.35f * opacity));

        // The short lit line under the top edge is the glint the motif wants.
        // It runs between the cuts rather than into them.
        float margin = motifs.CornerSize * scale + line;
        painter.FillRect(new UiRect(rect.X + margin, rect.Y + line, rect.Width - margin * 2f, line),
            HudDrawContext.Fade(palette.Highlight, 0.5f * opacity));

        // A zero bracket length switches brackets off. The motif value is scaled like the other
        // motif sizes.
        if (motifs.BracketLength > 0f)
        {
            Brackets(painter, theme, scale, rect, motifs.BracketLength * scale,
                HudDrawContext.Fade(palette.Primary, 0.9f * opacity));
        }

        if (motifs.Shimmer)
        {
            Shimmer(painter, theme, scale, seconds, rect, opacity);
        }
    }

    /// <summary>
    /// Draws corner brackets around a rectangle, the generic version of the
    /// pickup marker's brackets.
    /// </summary>
    public static void Brackets(HudDrawContext context, UiRect rect, float length, Bgra32 colour)
    {
        ArgumentNullException.ThrowIfNull(context);

        Brackets(context.Painter, context.Theme, context.DesignScale, rect, length, colour);
    }

    /// <summary>
    /// <see cref="Brackets(HudDrawContext,UiRect,float,FentaTec.Core.Graphics.Bgra32)"/>
    /// with an explicitly supplied painter, for the couple of custom readouts
    /// that share the material without sharing the whole context.
    /// </summary>
    public static void Brackets(UiPainter painter, HudTheme theme, float scale, UiRect rect, float length,
        Bgra32 colour)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(theme);

        float line = MathF.Max(1f, theme.Motifs.Hairline * scale * 1.5f);
        // Each arm is capped at half the shorter side, so opposite brackets can meet but never
        // overlap. A 40x20 rect with length 16 gets 10 px arms.
        float span = MathF.Min(length, MathF.Min(rect.Width, rect.Height) * 0.5f);
        float left = rect.X;
        float top = rect.Y;
        float right = rect.Right;
        float bottom = rect.Bottom;

        // Each corner is two bars sharing the corner pixel: one along the top or bottom edge, one
        // down the side.
        painter.FillRect(new UiRect(left, top, span, line), colour);
        painter.FillRect(new UiRect(left, top, line, span), colour);
        painter.FillRect(new UiRect(right - span, top, span, line), colour);
        painter.FillRect(new UiRect(right - line, top, line, span), colour);
        painter.FillRect(new UiRect(left, bottom - line, span, line), colour);
        painter.FillRect(new UiRect(left, bottom - span, line, span), colour);
        painter.FillRect(new UiRect(right - span, bottom - line, span, line), colour);
        painter.FillRect(new UiRect(right - line, bottom - span, line, span), colour);
    }

    /// <summary>
    /// The short rule and its doubled fade that the motif wants wherever two
    /// parts of a readout want to be grouped rather than boxed.
    /// </summary>
    public static void Rule(HudDrawContext context, float x, float y, float width, Bgra32 colour)
    {
        ArgumentNullException.ThrowIfNull(context);

        Rule(context.Painter, context.Theme, context.DesignScale, x, y, width, colour);
    }

    /// <summary>
    /// <see cref="Rule(HudDrawContext,float,float,float,FentaTec.Core.Graphics.Bgra32)"/>
    /// with an explicitly supplied painter, so a readout that keeps its group
    /// out of the panel material can still rule its own bottom edge.
    /// </summary>
    public static void Rule(UiPainter painter, HudTheme theme, float scale, float x, float y, float width,
        Bgra32 colour)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(theme);

        // The rule uses the panel hairline width, at least one pixel.
        float line = MathF.Max(1f, theme.Motifs.Hairline * scale);
        painter.FillRect(new UiRect(x, y, width, line), colour);

        if (theme.Motifs.DoubleRules)
        {
            // The echo sits three line-widths below, at 62% of the width and 45% of the colour's
            // opacity, left-aligned with the main rule.
            painter.FillRect(new UiRect(x, y + line * 3f, width * 0.62f, line),
                HudDrawContext.Fade(colour, 0.45f));
        }
    }

    private static void Shimmer(UiPainter painter, HudTheme theme, float scale, float seconds, UiRect rect,
        float opacity)
    {
        // One pass across the panel, then a calm stretch before the next, so
        // the motif reads as light on the glass rather than as a spinning
        // indicator.
        const float CycleSeconds = 6.5f;
        // The sweep occupies 0.9 s of every 6.5 s cycle and nothing is drawn for the other 5.6 s.
        const float PassSeconds = 0.9f;

        // Offsetting the phase by x staggers panels, so they do not flash together. Panels 1000 px
        // apart are 1.3 s apart in the cycle.
        float phase = (seconds + rect.X * 0.0013f) % CycleSeconds;
        if (phase > PassSeconds)
        {
            return;
        }

        float progress = phase / PassSeconds;
        // The band is at least 18 design px wide, or 12% of the panel if that is wider.
        float width = MathF.Max(18f * scale, rect.Width * 0.12f);
        // Progress 0 starts the band fully left of the panel and progress 1 ends it fully right.
        // The clip hides it outside the panel.
        float start = rect.X - width + ((rect.Width + width * 2f) * progress);
        float slant = rect.Height * 0.6f;
        // The sine brings the light up from zero and back to zero over the pass, so its entry and
        // exit do not pop.
        var light = HudDrawContext.Fade(theme.Palette.Highlight, 0.16f * opacity * MathF.Sin(progress * MathF.PI));

        // The push and pop must stay paired, or the clip leaks into everything drawn after the
        // panel.
        painter.PushClip(rect);
        painter.FillQuad(
            new UiVec2(start, rect.Bottom),
            new UiVec2(start + width, rect.Bottom),
            new UiVec2(start + width + slant, rect.Y),
            new UiVec2(start + slant, rect.Y),
            light);
        painter.PopClip();
    }

    /// <summary>Writes the panel outline and returns how many points it took.</summary>
    private static int Outline(UiRect r, float cut, UiCorners corners, Span<UiVec2> points)
    {
        int count = 0;
        // The cut is capped at half the shorter side, so cuts on a small panel meet instead of
        // crossing. A 30x12 panel with a 10 px cut gets 6.
        float c = MathF.Min(cut, MathF.Min(r.Width, r.Height) * 0.5f);

        // Points run clockwise from the top-left. An uncut corner contributes one point and a cut
        // corner two, so the count is 4 to 8.
        if ((corners & UiCorners.TopLeft) != 0)
        {
            points[count++] = new UiVec2(r.X, r.Y + c);
            points[count++] = new UiVec2(r.X + c, r.Y);
        }
        else
        {
            points[count++] = new UiVec2(r.X, r.Y);
        }

        if ((corners & UiCorners.TopRight) != 0)
        {
            points[count++] = new UiVec2(r.Right - c, r.Y);
            points[count++] = new UiVec2(r.Right, r.Y + c);
        }
        else
        {
            points[count++] = new UiVec2(r.Right, r.Y);
        }

        if ((corners & UiCorners.BottomRight) != 0)
        {
            points[count++] = new UiVec2(r.Right, r.Bottom - c);
            points[count++] = new UiVec2(r.Right - c, r.Bottom);
        }
        else
        {
            points[count++] = new UiVec2(r.Right, r.Bottom);
        }

        if ((corners & UiCorners.BottomLeft) != 0)
        {
            points[count++] = new UiVec2(r.X + c, r.Bottom);
            points[count++] = new UiVec2(r.X, r.Bottom - c);
        }
        else
        {
            points[count++] = new UiVec2(r.X, r.Bottom);
        }

        return count;
    }
}
