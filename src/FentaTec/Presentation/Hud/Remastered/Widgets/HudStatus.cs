using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Hud.Remastered.Widgets;

/// <summary>
/// The vitals: a health bar that owns the left edge, and the visibility meter
/// that replaces the IGI 1 stance icon and the three gauges behind it.
///
/// The meter is the point of this cluster. The original HUD gave the player
/// no reading for being seen at all, so being detected was answered by the
/// world but never by the screen. This meter rises on the model's own
/// visibility value and its marker stands at the model's detection threshold:
/// cross it and the meter shows the eye, which is the original detection
/// moment back.
/// </summary>
public static class HudStatus
{
    /// <summary>
    /// Twelve both divides the health bar and sets the point count of the eye outline.
    /// </summary>
    private const int Segments = 12;

    /// <summary>
    /// Draws the vitals cluster at its anchor.
    /// </summary>
    public static void Draw(HudDrawContext context, HudModel model)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(model);

        if ((model.Show & HudParts.Status) == 0 || context.Place(HudElement.Vitals) is not { } origin)
        {
            return;
        }

        var palette = context.Palette;
        float barW = context.Px(12f);
        float barH = context.Px(86f);
        float meterW = context.Px(6f);
        // The stance column exists only when the icon set can measure the sprite. An unknown
        // stance or a missing sprite removes the column and its spacing.
        bool stance = model.Stance != HudStance.None &&
            context.Icons.TryMeasure(StanceIcon(model.Stance), out _, out _);
        float stanceW = stance ? context.Px(34f) : 0f;

        float padX = context.Px(10f);
        float padY = context.Px(10f);
        float caption = context.Px(16f);
        // With everything present at scale 1 the width is 10+12+8+6+8+34+10 = 88 design px.
        // Without the meter or stance the width is 32.
        float width = padX + barW +
            (model.Visibility is null ? 0f : context.Px(8f) + meterW) +
            (stance ? context.Px(8f) + stanceW : 0f) + padX;
        // Height at scale 1 is 10+16+86+24+10 = 146 design px. The 24 holds the figure under the
        // bar.
        float height = padY + caption + barH + context.Px(24f) + padY;

        // The origin is the bottom-left corner, so the cluster grows upward from its anchor.
        var rect = new UiRect(origin.X, origin.Y - height, width, height);
        context.Report(HudElement.Vitals, rect);

        HudPanel.Draw(context, rect, opacity: context.Reactive.Appear);

        float x = rect.X + padX;
        float y = rect.Y + padY;

        context.Painter.DrawLabel(context.Fonts.Value, "HP".AsSpan(), new UiVec2(x, y - context.Px(2f)),
            context.Px(14f), palette.Primary, letterSpacing: 0.10f);
        float barTop = y + caption;

        DrawHealth(context, new UiRect(x, barTop, barW, barH));

        // The figure is the rounded percentage of the displayed health: 0.736 shows "74".
        string figure = ((int)MathF.Round(context.Reactive.Health * 100f))
            .ToString(CultureInfo.InvariantCulture);
        context.Painter.DrawLabel(context.Fonts.Value, figure.AsSpan(),
            new UiVec2(x - context.Px(1f), barTop + barH + context.Px(2f)), context.Px(19f),
            palette.Health(context.Reactive.Health), letterSpacing: 0.02f);

        x += barW + context.Px(8f);

        if (model.Visibility is { } vis)
        {
            // The meter starts 18 px below the bar top, leaving room for its "VIS" caption inside
            // the bar's height.
            DrawVisibility(context, new UiRect(x, barTop + context.Px(18f), meterW, barH - context.Px(18f)), vis,
                model.VisibilityAlert);
            x += meterW + context.Px(8f);
        }

        if (stance)
        {
            // The icon is scaled uniformly to fit the stance column and sits
            // on the bar's baseline.
            var icon = StanceIcon(model.Stance);
            context.Icons.TryMeasure(icon, out float naturalW, out float naturalH);
            // Scaling is uniform, at the smaller of the two fit ratios. The floor of 1 keeps a
            // zero-size sprite from dividing by zero.
            float fitted = MathF.Min(stanceW / MathF.Max(1f, naturalW), barH / MathF.Max(1f, naturalH));
            context.DrawIcon(icon, x + (stanceW - naturalW * fitted) * 0.5f,
                barTop + barH - naturalH * fitted, fitted, palette.Primary);
        }
    }

    /// <summary>The Images sprite for a stance; any other stance shows standing.</summary>
    public static HudIcon StanceIcon(HudStance stance) =>
        new(stance switch
        {
            HudStance.Running => "stance_running.spr",
            HudStance.Crouching => "stance_crouching.spr",
            HudStance.Prone => "stance_lying.spr",
            HudStance.Flying => "stance_flying.spr",
            _ => "stance_standing.spr",
        });

    private static void DrawHealth(HudDrawContext context, UiRect rect)
    {
        var palette = context.Palette;
        float health = context.Reactive.Health;
        float trail = context.Reactive.HealthTrail;
        float gap = MathF.Max(1f, context.Px(2f));
        // The gaps come out of the bar height. At 86 px with 2 px gaps each segment is (86 - 22) /
        // 12, about 5.33 px.
        float segH = (rect.Height - gap * (Segments - 1)) / Segments;

        var fill = palette.Health(health);
        // A bar under a quarter breathes, and the segments inside the blast
        // risk span pulse; both keep the level readable while the screen is
        // earning the player's attention.
        float breathe = health < 0.25f ? 0.65f + 0.35f * MathF.Sin(context.Seconds * 6f) : 1f;
        var risk = HudBlastRisk.Span(health);
        float pulse = HudBlastRisk.Pulse(context.Seconds, HudBlastRisk.IsLethal(health));

        for (int index = 0; index < Segments; index++)
        {
            float t = index / (float)Segments;
            // Index 0 is the bottom segment, and t is the health level at which that segment
            // begins.
            float y = rect.Bottom - ((index + 1) * segH) - (index * gap);
            var segment = new UiRect(rect.X, y, rect.Width, segH);

            // segEnd is actually the segment's midpoint. The risk span applies only when it is
            // non-empty, and takes priority over health, then the trail, then the empty colour.
            float segEnd = t + 0.5f / Segments;
            var colour = risk.To > risk.From && segEnd >= risk.From && t < risk.To
                ? HudDrawContext.Fade(palette.Danger, pulse)
                : t < health
                    ? HudDrawContext.Fade(fill, breathe)
                    : t < trail
                        ? HudDrawContext.Fade(palette.Danger, 0.85f)
                        : HudDrawContext.Fade(palette.Dim, 0.55f);
            context.Painter.FillRect(segment, colour);
        }

        // A hair-line bright rung across the top segment the bar currently ends on.
        int rung = Math.Clamp((int)MathF.Ceiling(health * Segments) - 1, 0, Segments - 1);
        if (health > 0f)
        {
            float y = rect.Bottom - ((rung + 1) * segH) - (rung * gap);
            context.Painter.FillRect(
                new UiRect(rect.X - context.Px(2f), y, rect.Width + context.Px(4f),
                    MathF.Max(1f, context.Px(1.5f))),
                HudDrawContext.Fade(palette.Highlight, breathe));
        }
    }

    private static void DrawVisibility(HudDrawContext context, UiRect rect, float visibility, float alert)
    {
        var palette = context.Palette;
        // Only the fill is clamped. The alert threshold is used as given, so a threshold above 1
        // puts the marker above the meter.
        float level = Math.Clamp(visibility, 0f, 1f);

        context.Painter.FillRect(rect, HudDrawContext.Fade(palette.Dim, 0.45f));

        // The meter rises from the bottom on the live value.
        float height = rect.Height * level;
        var colour = palette.Visibility(level);
        context.Painter.FillRect(new UiRect(rect.X, rect.Bottom - height, rect.Width, height), colour);

        // The marker across and past the meter is the crossing line. It is
        // the whole point: the player reads distance to detection here, and
        // this screen is what the original never had.
        float markerY = rect.Bottom - (rect.Height * alert);
        context.Painter.FillRect(new UiRect(rect.X - context.Px(3f), markerY, rect.Width + context.Px(6f),
            MathF.Max(1f, context.Px(1f))), HudDrawContext.Fade(palette.Danger, 0.8f));

        // The flash on a fresh crossing, an outline that closes in on the meter.
        float pulse = context.Reactive.AlertPulse;
        if (pulse > 0f)
        {
            // The outline is 6 px out at pulse 0 and lies on the meter at pulse 1. Its opacity
            // follows the pulse.
            float spread = context.Px(6f) * (1f - pulse);
            context.Painter.StrokeRect(new UiRect(rect.X - spread, rect.Y - spread, rect.Width + spread * 2f,
                rect.Height + spread * 2f), MathF.Max(1f, context.Px(1.5f)),
                HudDrawContext.Fade(palette.Danger, pulse));
        }

        context.Painter.DrawLabel(context.Fonts.Value, "VIS".AsSpan(),
            new UiVec2(rect.X - context.Px(4f), rect.Y - context.Px(17f)), context.Px(12f), palette.Primary,
            letterSpacing: 0.08f);

        // This compares the clamped level with the threshold, and an equal value counts as seen.
        if (level >= alert)
        {
            // IGI 1's detection moment: the eye over a heading, brightened
            // by the flash.
            float strength = 0.75f + 0.25f * pulse;
            var centre = new UiVec2(rect.X + rect.Width * 0.5f, rect.Y - context.Px(30f));
            DrawEye(context, centre, context.Px(9f), HudDrawContext.Fade(palette.Danger, strength));
            context.Painter.DrawLabel(context.Fonts.Value, "SEEN".AsSpan(),
                new UiVec2(centre.X + context.Px(12f), centre.Y - context.Px(8f)), context.Px(14f),
                HudDrawContext.Fade(palette.Danger, strength), letterSpacing: 0.08f);
        }
    }

    private static void DrawEye(HudDrawContext context, UiVec2 centre, float half, Bgra32 colour)
    {
        // An almond: two arcs and a pupil, traced rather than boxed.
        Span<UiVec2> outline = stackalloc UiVec2[Segments];
        const int Half = Segments / 2;
        for (int index = 0; index < Half; index++)
        {
            // The first and last point of each arc have zero lift, so both arcs meet on the centre
            // line at the tips.
            float y = index / (float)(Half - 1);
            float x = centre.X - half + (2f * half * y);
            float lift = MathF.Sin(y * MathF.PI) * half * 0.55f;
            outline[index] = new UiVec2(x, centre.Y - lift);
            outline[Segments - 1 - index] = new UiVec2(x, centre.Y + lift);
        }

        context.Painter.StrokePolygon(outline, MathF.Max(1.5f, context.Px(1.5f)), colour);

        float pupil = half * 0.32f;
        context.Painter.FillRect(new UiRect(centre.X - pupil, centre.Y - pupil, pupil * 2f, pupil * 2f), colour);
    }
}
