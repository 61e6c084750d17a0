using System.Runtime.CompilerServices;
using FentaTec.Core.Graphics;
using FentaTec.Game.Ai;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Hud.Remastered.Widgets;

/// <summary>
/// The guard-alert warning that slides across under the status panel:
/// <c>SUSPICIOUS</c> → <c>SEARCHING</c> → <c>ALARM</c> → <c>DETECTED</c>. An
/// unaware player is never told at all — the row stays dormant. It names the
/// state; the trigger and the guards' reactions stay the game's own, so
/// <see cref="HudModel"/> never grows a second alert predicate.
/// </summary>
public static class HudAlertBanner
{
    private static readonly Bgra32 Pale = Bgra32.FromRgba(236, 240, 245, 255);
    private static readonly Bgra32 Amber = Bgra32.FromRgba(255, 170, 60, 255);

    /// <summary>The banner's design-pixel distance from the top of the display.</summary>
    public const float Top = 54f;

    /// <summary>The warning words for one alert status; empty when dormant.</summary>
    public static string Word(PlayerAlertStatus status) => status switch
    {
        PlayerAlertStatus.Searching => "SEARCHING",
        PlayerAlertStatus.Suspicious => "SUSPICIOUS",
        PlayerAlertStatus.Alarm => "ALARM",
        PlayerAlertStatus.Detected => "DETECTED",
        _ => string.Empty
    };

    /// <summary>Draws the banner, at the state's own opacity.</summary>
    public static void Draw(HudDrawContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        HudReactiveState reactive = context.Reactive;
        float opacity = reactive.BannerOpacity * reactive.Appear;
        string word = Word(reactive.Banner);
        // Below 0.01 the banner would be invisible anyway, and an empty word means a dormant
        // status, so nothing is drawn, not even the backing plate.
        if (opacity <= 0.01f || word.Length == 0)
        {
            return;
        }

        PlayerAlertStatus status = reactive.Banner;
        // ALARM and DETECTED share the palette's danger colour; SEARCHING is amber; every other
        // named status, which here is only SUSPICIOUS, is pale.
        Bgra32 ink = status is PlayerAlertStatus.Alarm or PlayerAlertStatus.Detected ? context.Palette.Danger
            : status == PlayerAlertStatus.Searching ? Amber
            : Pale;

        // The fresh ALARM pop swells the word a little and brightens it once.
        float flash = reactive.BannerFlash;
        // The flash scales the size by up to 8%: at full flash a 15-design-pixel word is drawn at
        // 16.2.
        float size = context.Px(15f) * (1f + 0.08f * flash);
        float width = UiPainter.MeasureLabel(context.Fonts.Name, word.AsSpan(), size, 0.32f);

        float centre = context.Width * 0.5f;
        float top = context.Px(Top);
        // The plate is 150 design pixels wider than the word, 75 each side, so the 36-pixel rules
        // and 14-pixel gaps (50 each side) sit inside its gradient.
        float span = width + context.Px(150f);

        // A soft ink behind it, clearing both edges — the word reads over a lit room.
        var plate = new UiRect(centre - span * 0.5f, top - context.Px(5f), span, size + context.Px(10f));
        // The gradient is clear at both ends and densest at the middle, so the plate has no hard
        // edge on either side.
        context.Painter.FillGradient(plate, [
            new UiGradientStop(0f, HudDrawContext.Fade(Bgra32.Black, 0f)),
            new UiGradientStop(0.5f, HudDrawContext.Fade(Bgra32.Black, 0.35f * opacity)),
            new UiGradientStop(1f, HudDrawContext.Fade(Bgra32.Black, 0f))], UiGradientDirection.Horizontal, UiBlend.Alpha);

        // The rules flanking the word and the diamond before it.
        float flank = context.Px(36f);
        float gap = context.Px(14f);
        float middle = top + size * 0.55f;
        float rule = MathF.Max(2f, context.Px(1.6f));
        Bgra32 faint = HudDrawContext.Fade(ink, 0.6f * opacity);
        context.Painter.FillRect(new UiRect(centre - width * 0.5f - gap - flank, middle, flank, rule), faint, UiBlend.Alpha);
        context.Painter.FillRect(new UiRect(centre + width * 0.5f + gap, middle, flank, rule), faint, UiBlend.Alpha);
        // ALARM's diamond blinks between full and quarter strength on the sign of a sine at 9
        // rad/s, a period of about 0.7 seconds.
        float pulse = status == PlayerAlertStatus.Alarm
            ? (MathF.Sin(context.Seconds * 9f) > 0f ? 1f : 0.25f)
            : 1f;
        context.Painter.FillDiamond(new UiVec2(centre - width * 0.5f - gap * 0.5f, middle), context.Px(3.5f), HudDrawContext.Fade(ink, pulse * opacity));

        var origin = new UiVec2(centre - width * 0.5f, top);
        Bgra32 color = HudDrawContext.Fade(Mix(ink, Bgra32.White, 0.5f * flash), opacity);
        // The fringe copy is drawn first and the main word last, so the main word sits on top; the
        // two are pushed apart by the same shake in opposite directions.
        if (status == PlayerAlertStatus.Detected)
        {
            // A seeded on-off tremor over the readout, with a red fringe.
            float step = MathF.Floor(context.Seconds * 16f);
            // The step changes 16 times a second and about a quarter of steps shake, each by up to
            // 3 design pixels either way; within one step the offset is fixed, since Hash depends
            // only on the step.
            float shake = (Hash(step) > 0.75f ? Hash(step + 2.3f) - 0.5f : 0f) * context.Px(6f);
            context.Painter.DrawLabel(context.Fonts.Name, word.AsSpan(),
                new UiVec2(origin.X + shake + context.Px(1.5f), origin.Y), size, HudDrawContext.Fade(ink, 0.35f * opacity), 0.32f);
            origin = new UiVec2(origin.X - shake, origin.Y);
        }

        context.Painter.DrawLabel(context.Fonts.Name, word.AsSpan(), origin, size, color, 0.32f);
    }

    /// <summary>A straight per-channel blend of two colours.</summary>
    private static Bgra32 Mix(Bgra32 a, Bgra32 b, float t) => Bgra32.FromRgba(
        (byte)(a.R + (b.R - a.R) * t),
        (byte)(a.G + (b.G - a.G) * t),
        (byte)(a.B + (b.B - a.B) * t),
        a.A);

    /// <summary>A deterministic hash in [0, 1] keyed by step, so a frame's jitter does not strobe.</summary>
    private static float Hash(float n)
    {
        // The fractional part of a large scaled sine gives a value in [0, 1) that looks scattered
        // across steps but is the same every time for the same input.
        float v = MathF.Sin(n * 12.9898f) * 43758.5453f;
        return v - MathF.Floor(v);
    }
}
