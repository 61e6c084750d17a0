using FentaTec.Core.Graphics;
using FentaTec.Game.Player;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Hud.Remastered.Widgets;

/// <summary>
/// The gun's sight and a bullet's verdict.
///
/// The mark told nothing — the same three strokes whatever the player did —
/// whereas the mission's own shows <em>where the bullet lands</em> (its spread
/// circle visibly widens as the gun loosens) and <em>what happened to it</em>:
/// a white X on a hit, a red one on a kill. The gun hands both here already
/// waited, ramped and filtered — <see cref="HudCrosshairState"/> is the
/// presentation of a number the player already trusts, not a second model.
/// </summary>
public static class HudCrosshair
{
    private static readonly Bgra32 White = Bgra32.FromRgba(255, 255, 255, 235);
    private static readonly Bgra32 KillInk = Bgra32.FromRgba(232, 48, 40, 255);
    private static readonly Bgra32 Edge = Bgra32.FromRgba(0, 0, 0, 90);

    /// <summary>Smallest gap, in exact pixels, at the centre of the mark.</summary>
    public const float LeastOffset = 2.5f;

    /// <summary>The ticks' reach, in exact pixels, before the runway.</summary>
    public const float TickLength = 4f;

    /// <summary>Widest the spread mark may grow, so a loose spread cannot walk off the view.</summary>
    public const float MostOffset = 40f;

    /// <summary>The share of the spread's half-width that the sight's gap follows.</summary>
    public const float SpreadShare = 0.5f;

    /// <summary>Gap between the X's centre and its arms.</summary>
    public const float MarkInner = 5f;

    /// <summary>The X's reach, before the kill flourish grows it.</summary>
    public const float MarkOuter = 12f;

    private static readonly (float X, float Y)[] Ticks = [(-1f, 0f), (1f, 0f), (0f, 1f)];
    private static readonly (float X, float Y)[] Diagonals = [(-0.3f, 0.3f), (0.3f, 0.3f), (0.3f, -0.3f), (-0.3f, -0.3f)];

    /// <summary>Half-width, in pixels, of the view a spread angle reaches.</summary>
    public static float SpreadPixels(float spreadRadians, in HudFrame frame)
    {
        // Without a projector, or with a non-positive tangent, 1 is used, so the result matches a
        // 90-degree horizontal view and no division by zero occurs.
        float tanX = frame.Projector is { } projector && projector.TanX > 0f ? projector.TanX : 1f;

        // The spread is clamped to 0 to 1.2 radians to keep the tangent finite. Example: with TanX
        // 1, a 1280-pixel-wide frame and 0.05 rad, tan 0.05 ≈ 0.05, giving about 32 pixels of
        // half-width.
        return MathF.Tan(System.Math.Clamp(spreadRadians, 0f, 1.2f)) / tanX * frame.Width * 0.5f;
    }

    /// <summary>Draws the sight, then a bullet's verdict over it.</summary>
    public static void Draw(HudDrawContext context, HudModel model, in HudFrame frame)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(model);

        HudCrosshairState state = context.Reactive.Crosshair;
        CrosshairShape shape = model.Aim.Shape;
        // The shape from the model, the model's show flags and the cvar can each hide the whole
        // sight, hit and kill marks included.
        if ((model.Show & HudParts.Crosshair) == 0 || shape == CrosshairShape.None || !HudCVars.Crosshair.Value)
        {
            return;
        }

        UiPainter painter = context.Painter;
        // The centre is rounded and then offset by half a pixel, so one-pixel strokes fall on
        // pixel centres instead of blurring across two.
        var center = new UiVec2(MathF.Round(context.Width * 0.5f) + 0.5f, MathF.Round(context.Height * 0.5f) + 0.5f);
        // The design pixel is kept at 0.75 or more, so the sight does not shrink to nothing on a
        // very small display.
        float px = MathF.Max(0.75f, context.Px(1f));

        // The shape is the *presentation* of the aim, not gameplay: the gun
        // fires where it points whatever this looks like, so the singleplayer
        // default mark stays in every mode.
        float offset = Math.Clamp(SpreadPixels(state.Spread, in frame) * SpreadShare, LeastOffset * px, MostOffset * px);
        float width = MathF.Max(1.1f, 1.25f * px);
        switch (shape)
        {
            case CrosshairShape.CircleDot:
                Ring(painter, center, offset, MathF.Max(1f, width * 0.8f), White);
                break;

            case CrosshairShape.Dot:
                Point(painter, center, width * 0.75f, HudDrawContext.Fade(White, 0.5f));
                break;

            case CrosshairShape.Scope:
                ThreeTicks(painter, center, offset, TickLength * px, width, White);
                foreach ((float x, float y) in Diagonals)
                {
                    var outer = new UiVec2(center.X + (x * offset), center.Y + (y * offset));
                    // The diagonal ticks are half the tick length; 0.70710677 is 1/√2, which
                    // splits that run evenly across x and y.
                    float run = TickLength * px * 0.5f * 0.70710677f;
                    Stroke(painter, outer, new UiVec2(outer.X + (MathF.Sign(x) * run), outer.Y + (MathF.Sign(y) * run)), width, White);
                }

                break;

            default:
                ThreeTicks(painter, center, offset, TickLength * px, width, White);
                break;
        }

        if (HudCVars.ShowsHitMarkers)
        {
            Marks(painter, center, px, width, state);
        }
    }

    /// <summary>
    /// The two marks over the mark alone, for the stacked layout: its own
    /// opacity must not take the sight underneath with it.
    /// </summary>
    public static void DrawMarks(UiPainter painter, float width, float height, float designPixel, HudCrosshairState state)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(state);

        if (!HudCVars.ShowsHitMarkers)
        {
            return;
        }

        var center = new UiVec2(MathF.Round(width * 0.5f) + 0.5f, MathF.Round(height * 0.5f) + 0.5f);
        float px = MathF.Max(0.75f, designPixel);
        Marks(painter, center, px, MathF.Max(1.1f, 1.25f * px), state);
    }

    /// <summary>
    /// A kill mark replaces the hit mark rather than adding to it, so only one X is drawn at a
    /// time.
    /// </summary>
    private static void Marks(UiPainter painter, UiVec2 c, float u, float width, HudCrosshairState state)
    {
        if (state.KillShowing)
        {
            float scale = state.KillScale;
            XMark(painter, c, MarkInner * u * scale, MarkOuter * u * scale, width * 1.3f, KillInk);
        }
        else if (state.HitShowing)
        {
            // A hit X is drawn at half size: 2.5 to 6 design pixels from the centre.
            XMark(painter, c, MarkInner * u * 0.5f, MarkOuter * u * 0.5f, width, White);
        }
    }

    /// <summary>The sight's three runway ticks — left, right, below — off a common centre.</summary>
    private static void ThreeTicks(UiPainter painter, UiVec2 c, float offset, float length, float width, Bgra32 ink)
    {
        foreach ((float x, float y) in Ticks)
        {
            Stroke(
                painter,
                new UiVec2(c.X + (x * offset), c.Y + (y * offset)),
                new UiVec2(c.X + (x * (offset + length)), c.Y + (y * (offset + length))),
                width,
                ink);
        }
    }

    /// <summary>
    /// The X verdict: four short arms on the diagonals, each running from the
    /// inner gap out to the outer reach.
    /// </summary>
    private static void XMark(UiPainter painter, UiVec2 c, float inner, float outer, float width, Bgra32 ink)
    {
        for (int i = 0; i < 4; i += 1)
        {
            // The low bit picks the x sign and i below 2 picks the y sign, so the four passes
            // cover all four diagonals once each.
            float x = (i & 1) == 0 ? 0.70710677f : -0.70710677f;
            float y = i < 2 ? 0.70710677f : -0.70710677f;
            Stroke(
                painter,
                new UiVec2(c.X + (x * inner), c.Y + (y * inner)),
                new UiVec2(c.X + (x * outer), c.Y + (y * outer)),
                width,
                ink);
        }
    }

    /// <summary>One wash, under and over, so the white lands on a bright room.</summary>
    private static void Stroke(UiPainter painter, UiVec2 from, UiVec2 to, float width, Bgra32 ink)
    {
        // The dark edge is 1.5 pixels wider and fades with the ink's alpha, so a faded stroke also
        // loses its outline.
        painter.StrokeSoft(from, to, width + 1.5f, HudDrawContext.Fade(Edge, ink.A / 255f), UiBlend.Alpha);
        painter.StrokeSoft(from, to, width, ink, UiBlend.Alpha);
    }

    private static void Ring(UiPainter painter, UiVec2 c, float radius, float width, Bgra32 ink)
    {
        float half = width * 0.5f;
        // Both arcs are kept from going below radius zero, so a small ring fills in rather than
        // inverting.
        painter.FillArc(c, MathF.Max(0f, radius - half - 0.75f), radius + half + 0.75f, 0f, MathF.PI * 2f, HudDrawContext.Fade(Edge, ink.A / 255f), UiBlend.Alpha);
        painter.FillArc(c, MathF.Max(0f, radius - half), radius + half, 0f, MathF.PI * 2f, ink, UiBlend.Alpha);
    }

    private static void Point(UiPainter painter, UiVec2 c, float half, Bgra32 ink)
    {
        painter.StrokeSoft(new UiVec2(c.X - half - 0.75f, c.Y), new UiVec2(c.X + half + 0.75f, c.Y), (half * 2f) + 1.5f, HudDrawContext.Fade(Edge, ink.A / 255f), UiBlend.Alpha);
        painter.StrokeSoft(new UiVec2(c.X - half, c.Y), new UiVec2(c.X + half, c.Y), half * 2f, ink, UiBlend.Alpha);
    }
}
