using GarnoVik.Core.Graphics;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;

namespace GarnoVik.Presentation.Hud.Remastered.Widgets;

/// <summary>
/// The remastered diegetic panel: the smoked glass block behind every piece of the HUD, the
/// gradient and hot top accent in the interface's colours over the backdrop blur, the cut corner
/// and keyline, and bracket corners. Motifs that ask for it also shimmer faintly.
/// </summary>
public static class HudPanel
{
    /// <summary>Gaussian blur sigma (pixels at native resolution) behind every panel.</summary>
    public const float BlurSigma = 20f;

    /// <summary>Draws one panel over <paramref name="rect"/>, faded by <paramref name="opacity"/>.</summary>
    public static void Draw(HudDrawContext context, UiRect rect, float opacity = 1f)
    {
        // An empty rect or a non-positive opacity draws nothing, so a fully faded panel costs no
        // blur pass.
        ArgumentNullException.ThrowIfNull(context);
        if (rect.IsEmpty || opacity <= 0f) { return; }

        HudMotifs motifs = context.Theme.Motifs;
        HudPalette palette = context.Palette;
        float cut = context.Px(motifs.CornerSize);
        // The bevelled motif cuts only the top-left and bottom-right corners, which gives a
        // 6-point outline. Every other style cuts all four corners, which gives 8.
        UiCorners corners = motifs.Corner == PanelCornerStyle.Bevelled ? UiCorners.TopLeft | UiCorners.BottomRight : UiCorners.All;

        // Eight is the most points Outline can emit (two per cut corner), so this stack buffer
        // always holds them.
        Span<UiVec2> outline = stackalloc UiVec2[8];
        int count = Outline(rect, cut, corners, outline);
        ReadOnlySpan<UiVec2> points = outline[..count];

        // The blurred backdrop must go down first. The frost, gradient, keyline and accent are
        // layered over it, and drawing it later would cover them.
        context.Painter.DrawBackdrop(points, BlurSigma, HudDrawContext.Fade(palette.Glass, opacity));
        context.Painter.FillPolygon(points, HudDrawContext.Fade(Bgra32.White, 0.07f * opacity));
        // The gradient fills the whole rect, not the cut outline. It runs from highlight at the
        // left edge to fully transparent primary at the right.
        context.Painter.FillGradient(
            rect,
            [
                new UiGradientStop(0f, HudDrawContext.Fade(palette.Highlight, 0.16f * opacity)),
                new UiGradientStop(0.45f, HudDrawContext.Fade(palette.Primary, 0.05f * opacity)),
                new UiGradientStop(1f, HudDrawContext.Fade(palette.Primary, 0f))
            ],
            UiGradientDirection.Horizontal);

        // The hairline is floored at one pixel so the keyline and the accent never vanish at small
        // scales.
        float hairline = MathF.Max(1f, context.Px(motifs.Hairline));
        context.Painter.StrokePolygon(points, hairline, HudDrawContext.Fade(palette.Primary, 0.35f * opacity));

        // The hot top accent, inset past the cut corners.
        float inset = context.Px(motifs.CornerSize) + hairline;
        // The accent is the rect width minus twice the inset. For example, a 200 px panel with a
        // 12 px cut and a 1 px hairline gets a 174 px accent starting 13 px in.
        context.Painter.FillRect(
            new UiRect(rect.X + inset, rect.Y + hairline, rect.Width - (inset * 2f), hairline),
            HudDrawContext.Fade(palette.Highlight, 0.5f * opacity));

        // A bracket length of zero turns brackets off for the motif.
        if (motifs.BracketLength > 0f)
        {
            Brackets(context, rect, context.Px(motifs.BracketLength), HudDrawContext.Fade(palette.Primary, 0.9f * opacity));
        }

        if (motifs.Shimmer) { Shimmer(context, rect, opacity); }
    }

    /// <summary>Draws L-shaped corner brackets hugging <paramref name="rect"/>.</summary>
    public static void Brackets(HudDrawContext context, UiRect rect, float length, Bgra32 colour)
    {
        ArgumentNullException.ThrowIfNull(context);
        float stroke = MathF.Max(1f, context.Px(context.Theme.Motifs.Hairline) * 1.5f);
        // Arms are capped at half the shorter side so opposite brackets meet at most in the
        // middle. For example, length 30 on a 40 px tall rect gives 20 px arms.
        float arm = MathF.Min(length, MathF.Min(rect.Width, rect.Height) * 0.5f);
        float x0 = rect.X, y0 = rect.Y, x1 = rect.Right, y1 = rect.Bottom;

        // Each corner is two rects, horizontal then vertical, both inside the rect so the brackets
        // hug it rather than overhang.
        context.Painter.FillRect(new UiRect(x0, y0, arm, stroke), colour);
        context.Painter.FillRect(new UiRect(x0, y0, stroke, arm), colour);
        context.Painter.FillRect(new UiRect(x1 - arm, y0, arm, stroke), colour);
        context.Painter.FillRect(new UiRect(x1 - stroke, y0, stroke, arm), colour);
        context.Painter.FillRect(new UiRect(x0, y1 - stroke, arm, stroke), colour);
        context.Painter.FillRect(new UiRect(x0, y1 - arm, stroke, arm), colour);
        context.Painter.FillRect(new UiRect(x1 - arm, y1 - stroke, arm, stroke), colour);
        context.Painter.FillRect(new UiRect(x1 - stroke, y1 - arm, stroke, arm), colour);
    }

    /// <summary>Draws a hairline rule of the motif's look (a double rule when the motif asks for
    /// it).</summary>
    public static void Rule(HudDrawContext context, float x, float y, float width, Bgra32 colour)
    {
        ArgumentNullException.ThrowIfNull(context);
        float hairline = MathF.Max(1f, context.Px(context.Theme.Motifs.Hairline));
        context.Painter.FillRect(new UiRect(x, y, width, hairline), colour);
        if (context.Theme.Motifs.DoubleRules)
        {
            // The second rule sits three hairlines below the first and spans 62% of the width at
            // 45% of the colour's alpha.
            context.Painter.FillRect(new UiRect(x, y + (hairline * 3f), width * 0.62f, hairline), HudDrawContext.Fade(colour, 0.45f));
        }
    }

    private static void Shimmer(HudDrawContext context, UiRect rect, float opacity)
    {
        // A thin hot band glides across the glass: swept once, resting, every few seconds — never
        // continuous, never where it could be mistaken for content.
        float period = (context.Seconds + (rect.X * 0.0013f)) % 6.5f;
        // Only the first 0.9 s of each 6.5 s cycle draws the band. Offsetting by rect.X staggers
        // panels so they don't sweep in unison; a panel at x=1000 runs 1.3 s behind one at x=0.
        if (period > 0.9f) { return; }

        float progress = period / 0.9f;
        float bandWidth = MathF.Max(context.Px(18f), rect.Width * 0.12f);
        float lean = rect.Height * 0.6f; // the band slants
        // The band starts one band width left of the rect and ends one band width past its right
        // edge, so it enters and leaves fully outside the glass.
        float start = rect.X - bandWidth + ((rect.Width + (bandWidth * 2f)) * progress);
        // The sine envelope fades the band in and out: it is zero at both ends of the sweep and
        // peaks halfway.
        Bgra32 rim = HudDrawContext.Fade(context.Palette.Highlight, 0.16f * opacity * MathF.Sin(progress * MathF.PI));
        // The clip confines the slanted band to the rect. Push and pop must stay paired.
        context.Painter.PushClip(rect);
        UiVec2[] band = [new UiVec2(start, rect.Bottom), new UiVec2(start + bandWidth, rect.Bottom), new UiVec2(start + bandWidth + lean, rect.Y), new UiVec2(start + lean, rect.Y)];
        context.Painter.FillQuad(band[0], band[1], band[2], band[3], rim);
        context.Painter.PopClip();
    }

    /// <summary>Emits the panel outline into <paramref name="points"/>: 8 points when every corner
    /// is cut, 6 for two bevels, 4 when none is.</summary>
    private static int Outline(UiRect r, float cut, UiCorners corners, Span<UiVec2> points)
    {
        int count = 0;
        // The cut is clamped to half the shorter side so adjacent cuts never cross. For example, a
        // 12 px cut on a 16 px tall rect becomes 8.
        float c = MathF.Min(cut, MathF.Min(r.Width, r.Height) * 0.5f);
        // Points run clockwise from the top-left. Each cut corner adds two points and each uncut
        // corner adds one.
        if ((corners & UiCorners.TopLeft) != 0) { points[count++] = new UiVec2(r.X, r.Y + c); points[count++] = new UiVec2(r.X + c, r.Y); } else { points[count++] = new UiVec2(r.X, r.Y); }
        if ((corners & UiCorners.TopRight) != 0) { points[count++] = new UiVec2(r.Right - c, r.Y); points[count++] = new UiVec2(r.Right, r.Y + c); } else { points[count++] = new UiVec2(r.Right, r.Y); }
        if ((corners & UiCorners.BottomRight) != 0) { points[count++] = new UiVec2(r.Right, r.Bottom - c); points[count++] = new UiVec2(r.Right - c, r.Bottom); } else { points[count++] = new UiVec2(r.Right, r.Bottom); }
        if ((corners & UiCorners.BottomLeft) != 0) { points[count++] = new UiVec2(r.X + c, r.Bottom); points[count++] = new UiVec2(r.X, r.Bottom - c); } else { points[count++] = new UiVec2(r.X, r.Bottom); }
        return count;
    }
}
