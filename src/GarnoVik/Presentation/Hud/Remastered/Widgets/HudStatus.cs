/*
 * Draws the vitals block as columns over a HudPanel backdrop that grows upward from the Vitals
 * anchor. Draw first sums the widths of the columns present (health always, visibility only when
 * the model has a value, stance only when its glyph measures) so the panel fits them, draws the
 * panel, then places each column with a left-to-right cursor. Health figures come from the
 * reactive state rather than the model, so segments and percentage ease and flash with it; the
 * model decides which pieces appear and supplies the visibility level and alert.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.UI.Layout;

namespace GarnoVik.Presentation.Hud.Remastered.Widgets;

/// <summary>
/// The vital box, diegetically: the health segments stacked up a panel with the percentage beneath,
/// visibility to the right, the stance icon beside them, and an eye with a "SEEN" label above the
/// visibility once it reaches the alert level. Each reads through the reactive state too: health
/// segments drain into their trail, low health flashes, the visibility meter flares on detection.
/// </summary>
public static class HudStatus
{
    /// <summary>The health segment count — twelve segments span 0–100%.</summary>
    private const int Segments = 12;

    /// <summary>Draws the vitals for <paramref name="model"/> with its lower-left corner at its
    /// anchor (grown upwards).</summary>
    public static void Draw(HudDrawContext context, HudModel model)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(model);
        if ((model.Show & HudParts.Status) == 0 || context.Place(HudElement.Vitals) is not { } anchor) { return; }

        HudPalette palette = context.Palette;
        float segmentWidth = context.Px(12f), segmentHeight = context.Px(86f), gaugeWidth = context.Px(6f);
        bool hasStance = model.Stance != HudStance.None
            && context.Icons.TryMeasure(StanceIcon(model.Stance), out float stanceWidth, out float stanceHeight);
        float icon = hasStance ? context.Px(34f) : 0f;

        float padding = context.Px(10f), header = context.Px(16f);
        float pieces = segmentWidth
            + (model.Visibility is null ? 0f : context.Px(8f) + gaugeWidth)
            + (hasStance ? context.Px(8f) + icon : 0f);
        // Height stacks padding, the HP header row, the segment column and a 24 px row for the
        // percentage; the anchor is the bottom-left corner, so the rect starts that height above
        // it.
        float width = padding + pieces + padding, height = padding + header + segmentHeight + context.Px(24f) + padding;
        UiRect backdrop = new(anchor.X, anchor.Y - height, width, height);
        // The panel is drawn first so every later piece paints over its glass; its fade follows
        // the reactive appear value.
        HudPanel.Draw(context, backdrop, context.Reactive.Appear);
        float pieceX = backdrop.X + padding, headerY = backdrop.Y + padding;

        // Label, segments, and the percentage figure beneath.
        context.Painter.DrawLabel(context.Fonts.Value, "HP".AsSpan(), new UiVec2(pieceX, headerY - context.Px(2f)), context.Px(14f), palette.Primary, 0.1f);
        float segmentTop = headerY + header;
        DrawHealth(context, new UiRect(pieceX, segmentTop, segmentWidth, segmentHeight));
        // Rounded and formatted invariantly, so a reactive health of 0.736 reads "74".
        string percent = ((int)MathF.Round(context.Reactive.Health * 100f)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        context.Painter.DrawLabel(context.Fonts.Value, percent.AsSpan(), new UiVec2(pieceX - context.Px(1f), segmentTop + segmentHeight + context.Px(2f)), context.Px(19f), palette.Health(context.Reactive.Health), 0.02f);
        pieceX += segmentWidth + context.Px(8f);

        if (model.Visibility is { } visibility)
        {
            // The meter starts 18 px below the segment top, leaving room in the column for the VIS
            // label drawn just above it.
            DrawVisibility(context, new UiRect(pieceX, segmentTop + context.Px(18f), gaugeWidth, segmentHeight - context.Px(18f)), visibility, model.VisibilityAlert);
            pieceX += gaugeWidth + context.Px(8f);
        }

        if (hasStance)
        {
            HudIcon glyph = StanceIcon(model.Stance);
            context.Icons.TryMeasure(glyph, out float glyphWidth, out float glyphHeight);
            // Fits the glyph inside the icon column width and the segment height while keeping its
            // aspect; the floor of 1 avoids dividing by a zero size. The glyph is then centred
            // across the column and bottom-aligned with the segments.
            float scale = MathF.Min(icon / MathF.Max(1f, glyphWidth), segmentHeight / MathF.Max(1f, glyphHeight));
            context.DrawIcon(glyph, pieceX + ((icon - (glyphWidth * scale)) * 0.5f), segmentTop + segmentHeight - (glyphHeight * scale), scale, palette.Primary);
        }
    }

    /// <summary>The stance-state icon the vitals panel shows — the installation's own stance glyphs.</summary>
    public static HudIcon StanceIcon(HudStance stance) => new(stance switch
    {
        HudStance.Running => "stance_running.spr",
        HudStance.Crouching => "stance_crouching.spr",
        HudStance.Prone => "stance_lying.spr",
        HudStance.Flying => "stance_flying.spr",
        _ => "stance_standing.spr"
    });

    private static void DrawHealth(HudDrawContext context, UiRect rect)
    {
        HudPalette palette = context.Palette;
        float health = context.Reactive.Health;
        float trail = context.Reactive.HealthTrail;
        float gap = MathF.Max(1f, context.Px(2f));
        // Twelve equal segments share the height left after eleven gaps.
        float segmentHeight = (rect.Height - (gap * (Segments - 1))) / Segments;
        Bgra32 fill = palette.Health(health);
        // Under a quarter health the remaining segments flash — the low-health cadence.
        float flash = health < 0.25f ? 0.65f + (0.35f * MathF.Sin(context.Seconds * 6f)) : 1f;

        // Index 0 is the bottom segment, and the flash alpha above swings between 0.3 and 1.0.
        for (int index = 0; index < Segments; index++)
        {
            // A segment lights while its lower threshold is under health: at 0.5, indices 0–5
            // light (5/12 ≈ 0.42 < 0.5) and index 6 does not.
            float threshold = index / 12f;
            float bottom = rect.Bottom - ((index + 1) * segmentHeight) - (index * gap);
            UiRect segment = new(rect.X, bottom, rect.Width, segmentHeight);
            // Segments above health but under the trail show in the danger colour, so lost health
            // lingers until the trail catches up; the rest are dim.
            Bgra32 colour = threshold < health
                ? HudDrawContext.Fade(fill, flash)
                : threshold < trail
                    ? HudDrawContext.Fade(palette.Danger, 0.85f)
                    : HudDrawContext.Fade(palette.Dim, 0.55f);
            context.Painter.FillRect(segment, colour);
        }

        // The marker sits on the top edge of the highest lit segment: health 0.5 gives ceil(6) − 1
        // = 5; the clamp keeps the index in 0–11, and zero health draws no marker.
        int current = Math.Clamp((int)MathF.Ceiling(health * 12f) - 1, 0, Segments - 1);
        if (health > 0f)
        {
            float lineBottom = rect.Bottom - ((current + 1) * segmentHeight) - (current * gap);
            context.Painter.FillRect(
                new UiRect(rect.X - context.Px(2f), lineBottom, rect.Width + context.Px(4f), MathF.Max(1f, context.Px(1.5f))),
                HudDrawContext.Fade(palette.Highlight, flash));
        }
    }

    private static void DrawVisibility(HudDrawContext context, UiRect rect, float visibility, float alert)
    {
        HudPalette palette = context.Palette;
        // Only the fill height and colour use the clamped level; the alert line and the SEEN test
        // use the alert value as given.
        float level = Math.Clamp(visibility, 0f, 1f);
        context.Painter.FillRect(rect, HudDrawContext.Fade(palette.Dim, 0.45f));
        float visible = rect.Height * level;
        // The fill's colour follows the level.
        Bgra32 colour = palette.Visibility(level);
        context.Painter.FillRect(new UiRect(rect.X, rect.Bottom - visible, rect.Width, visible), colour);

        // The alert threshold line, and the flare around the meter when detection is live.
        float lineY = rect.Bottom - (rect.Height * alert);
        context.Painter.FillRect(
            new UiRect(rect.X - context.Px(3f), lineY, rect.Width + context.Px(6f), MathF.Max(1f, context.Px(1f))),
            HudDrawContext.Fade(palette.Danger, 0.8f));
        float pulse = context.Reactive.AlertPulse;
        if (pulse > 0f)
        {
            // At full pulse the ring sits on the meter's edge; as the pulse decays it swells
            // outward by up to 6 px and fades with it.
            float swell = context.Px(6f) * (1f - pulse);
            context.Painter.StrokeRect(
                new UiRect(rect.X - swell, rect.Y - swell, rect.Width + (swell * 2f), rect.Height + (swell * 2f)),
                MathF.Max(1f, context.Px(1.5f)), HudDrawContext.Fade(palette.Danger, pulse));
        }

        context.Painter.DrawLabel(context.Fonts.Value, "VIS".AsSpan(), new UiVec2(rect.X - context.Px(4f), rect.Y - context.Px(17f)), context.Px(12f), palette.Primary, 0.08f);

        // The eye above the meter while visibility is at or past the alert level.
        if (level >= alert)
        {
            // Alpha rises from 0.75 to 1 with the alert pulse.
            float count = 0.75f + (0.25f * pulse);
            UiVec2 centre = new(rect.X + (rect.Width * 0.5f), rect.Y - context.Px(30f));
            DrawEye(context, centre, context.Px(9f), HudDrawContext.Fade(palette.Danger, count));
            context.Painter.DrawLabel(context.Fonts.Value, "SEEN".AsSpan(), new UiVec2(centre.X + context.Px(12f), centre.Y - context.Px(8f)), context.Px(14f), HudDrawContext.Fade(palette.Danger, count), 0.08f);
        }
    }

    private static void DrawEye(HudDrawContext context, UiVec2 centre, float half, Bgra32 colour)
    {
        Span<UiVec2> outline = stackalloc UiVec2[12];
        // Each of six columns writes an upper-lid point and mirrors it into the lower half in
        // reverse, so the 12 points trace the top left to right, then the bottom right to left.
        // The sine is zero at both ends, so the corner points coincide.
        for (int index = 0; index < 6; index++)
        {
            float across = index / 5f;
            float x = centre.X - half + (2f * half * across);
            float lid = MathF.Sin(across * MathF.PI) * half * 0.55f;
            outline[index] = new UiVec2(x, centre.Y - lid);
            outline[11 - index] = new UiVec2(x, centre.Y + lid);
        }

        context.Painter.StrokePolygon(outline, MathF.Max(1.5f, context.Px(1.5f)), colour);
        // The iris is a filled square 0.64 of the half-width across.
        float iris = half * 0.32f;
        context.Painter.FillRect(new UiRect(centre.X - iris, centre.Y - iris, iris * 2f, iris * 2f), colour);
    }
}
