using GarnoVik.Core.Graphics;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Text;
using GarnoVik.UI.Widgets;

namespace GarnoVik.UI.Kit;

/// <summary>
/// The Kit's bespoke widget set drawn on <see cref="UiPainter"/> — eyebrows, key caps, step segments, pills,
/// glass panels, vignettes and the loading flourishes (<c>gold-standard.md</c> §7).
/// </summary>
/// <remarks>
/// Every method is a pure function of its arguments and the painter — no platform call, no game-data touch.
/// </remarks>
public static class KitDraw
{
    private const float EyebrowSizePx = 12f;
    private const float KeyCapSizePx = 11f;

    /// <summary>Draws an eyebrow label — mono, wide tracking, accent ink by default.</summary>
    /// <param name="painter">The record being appended.</param>
    /// <param name="theme">The mono face and the accent.</param>
    /// <param name="text">The label text — pass it upper-cased.</param>
    /// <param name="topLeft">Top-left of the label box.</param>
    /// <param name="size">Design-space font size (§7.2).</param>
    /// <param name="color">Ink; <see langword="null"/> for the theme accent.</param>
    /// <param name="tracking">Extra advance per glyph, em fraction (§7.2).</param>
    /// <returns>What the painter's label call returns.</returns>
    public static UiVec2 Eyebrow(
        UiPainter painter,
        UiTheme theme,
        string text,
        UiVec2 topLeft,
        float size = EyebrowSizePx,
        Bgra32? color = null,
        float tracking = 0.3f)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(theme);
        return painter.DrawLabel(
            theme.Mono,
            text.AsSpan(),
            topLeft,
            painter.Context.Px(size),
            color ?? theme.Accent,
            tracking);
    }

    /// <summary>Advance of one <see cref="KeyCap"/> — padding included.</summary>
    /// <param name="context">The composition being measured — its <see cref="LayoutContext.Px"/> scales the design units.</param>
    /// <param name="theme">The mono face the label shapes in.</param>
    /// <param name="key">The key name as shown (<c>Esc</c>, <c>PgDn</c>, <c>[</c>).</param>
    /// <param name="size">Design-space font size (§7.3).</param>
    /// <returns>The painted size, so a row of caps lays out without drawing first.</returns>
    public static UiVec2 MeasureKeyCap(LayoutContext context, UiTheme theme, string key, float size = KeyCapSizePx)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(theme);
        var px = context.Px(size);
        // The 14 design px of padding is 7 on each side; KeyCap insets its label by the same 7.
        var measure = theme.Mono.MeasureWidth(key.AsSpan(), px) + context.Px(14f);
        // The 6 design px of extra height is 3 above and 3 below the line.
        var tall = theme.Mono.LineHeight(px) + context.Px(6f);
        return new UiVec2(measure, tall);
    }

    /// <summary>Draws one keyboard key cap — 1px border, mono label centred vertically (§7.3).</summary>
    /// <param name="painter">The record being appended.</param>
    /// <param name="theme">The mono face.</param>
    /// <param name="key">The key name as shown.</param>
    /// <param name="topLeft">Top-left of the cap.</param>
    /// <param name="style">Border and label colour (§7.3).</param>
    /// <param name="size">Design-space font size (§7.3).</param>
    /// <returns>The painted rect — chain caps by the next top-left.</returns>
    public static UiRect KeyCap(
        UiPainter painter,
        UiTheme theme,
        string key,
        UiVec2 topLeft,
        KeyCapStyle style = KeyCapStyle.Footer,
        float size = KeyCapSizePx)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(theme);
        var context = painter.Context;
        // KeyCap sizes itself through MeasureKeyCap, so a row laid out from the measure matches
        // what gets painted.
        var advance = MeasureKeyCap(context, theme, key, size);
        var area = new UiRect(topLeft.X, topLeft.Y, advance.X, advance.Y);
        // The Footer style gets a slightly brighter hairline than the other style; the label
        // colour follows the same split below.
        painter.StrokeRect(
            area,
            context.Px(1f),
            UiPalette.White(style == KeyCapStyle.Footer ? 0.22f : 0.18f),
            UiBlend.Alpha);
        var px = context.Px(size);
        painter.DrawText(
            theme.Mono,
            key.AsSpan(),
            new UiVec2(area.X + context.Px(7f), UiRowStyle.CenterY(theme.Mono, px, area)),
            px,
            style == KeyCapStyle.Footer ? theme.Text : theme.TextMuted,
            UiBlend.Alpha);
        return area;
    }

    /// <summary>Draws the §7.6 step-indicator segments — filled accent while active, dim otherwise.</summary>
    /// <param name="painter">The record being appended.</param>
    /// <param name="topLeft">Top-left of the first segment.</param>
    /// <param name="filled">How many leading segments take the accent ink.</param>
    /// <param name="total">How many segments the indicator draws.</param>
    /// <param name="width">Design-space segment width.</param>
    /// <param name="height">Design-space segment height.</param>
    /// <param name="gap">Design-space gap between segments.</param>
    /// <param name="accent">Ink of a lit segment.</param>
    /// <returns>The painted advance on the X axis.</returns>
    /// <remarks>
    /// The height parameter is what lets one drawer serve both a thin rule and chunky treads (§7.5, §7.6).
    /// </remarks>
    public static float Segments(
        UiPainter painter,
        UiVec2 topLeft,
        int filled,
        int total,
        float width,
        float height,
        float gap,
        Bgra32 accent)
    {
        ArgumentNullException.ThrowIfNull(painter);
        var context = painter.Context;
        var w = context.Px(width);
        var h = context.Px(height);
        var gapPx = context.Px(gap);
        for (var index = 0; index < total; index++)
        {
            // Each segment steps by width plus gap. With w=20 and gap=4, index 2 starts at X+48.
            var segment = new UiRect(topLeft.X + (index * (w + gapPx)), topLeft.Y, w, h);
            // Indices below filled take the accent. A filled count at or above total lights every
            // segment; zero or less lights none.
            painter.FillRect(segment, index < filled ? accent : UiPalette.White(0.14f), UiBlend.Alpha);
        }

        // The gap only falls between segments. With total=3, w=20 and gap=4 this is 3*20 + 2*4 =
        // 68. When total is zero or less the loop draws nothing and the advance is 0.
        return total > 0 ? (total * w) + ((total - 1) * gapPx) : 0f;
    }

    /// <summary>The advance <see cref="Segments"/> would paint — without drawing it.</summary>
    /// <param name="context">The composition being measured — its <see cref="LayoutContext.Px"/> scales the units.</param>
    /// <param name="total">How many segments a future <see cref="Segments"/> call draws.</param>
    /// <param name="width">Design-space segment width the caller will pass to <see cref="Segments"/>.</param>
    /// <param name="gap">Design-space gap the caller will pass to <see cref="Segments"/>.</param>
    /// <returns>The X advance — <c>(total × width) + ((total − 1) × gap)</c> in pixels, 0 for an empty indicator.</returns>
    /// <remarks>
    /// <see cref="Segments"/> returns this same figure, but only after painting; this lets a caller place the
    /// indicator without the painter.
    /// </remarks>
    public static float SegmentsWidth(LayoutContext context, int total, float width, float gap)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Must stay the same formula as the return of Segments, so placing the indicator by
        // measure and then painting it agree.
        return total > 0 ? (total * context.Px(width)) + ((total - 1) * context.Px(gap)) : 0f;
    }

    /// <summary>Draws a pill — mono label, solid fill or 1px ink border (§7.1).</summary>
    /// <param name="painter">The record being appended.</param>
    /// <param name="theme">The mono face.</param>
    /// <param name="text">The label text.</param>
    /// <param name="topRight">Top-right anchor of the pill.</param>
    /// <param name="fill">The solid fill, or <see langword="null"/> for a border-only pill.</param>
    /// <param name="ink">The border and label colour.</param>
    /// <param name="size">Design-space font size.</param>
    /// <returns>The painted rect.</returns>
    public static UiRect Pill(
        UiPainter painter,
        UiTheme theme,
        string text,
        UiVec2 topRight,
        Bgra32? fill,
        Bgra32 ink,
        float size = 10f)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(theme);
        var context = painter.Context;
        var px = context.Px(size);
        // The label is measured with the same 0.22 tracking it is drawn with. The 16 design px of
        // padding is 8 on each side, matching the 8 px inset below.
        var measure = UiPainter.MeasureLabel(theme.Mono, text.AsSpan(), px, 0.22f) + context.Px(16f);
        var tall = theme.Mono.LineHeight(px) + context.Px(6f);
        // The pill is anchored at its top-right, so longer text grows it to the left.
        var area = new UiRect(topRight.X - measure, topRight.Y, measure, tall);
        // A pill gets either a fill or a border, never both; the label always takes ink.
        if (fill is { } solid)
        {
            painter.FillRect(area, solid, UiBlend.Alpha);
        }
        else
        {
            painter.StrokeRect(area, context.Px(1f), ink, UiBlend.Alpha);
        }

        painter.DrawLabel(
            theme.Mono,
            text.AsSpan(),
            new UiVec2(area.X + context.Px(8f), UiRowStyle.CenterY(theme.Mono, px, area)),
            px,
            ink,
            0.22f);
        return area;
    }

    /// <summary>
    /// Draws one §7.1 frosted glass panel — blurred backdrop under a tint, with a hairline border.
    /// </summary>
    /// <param name="painter">The record being appended.</param>
    /// <param name="theme">
    /// <see cref="UiTheme.Panel"/>, <see cref="UiTheme.GlassBlur"/> and <see cref="UiTheme.Border"/> supply the defaults.
    /// </param>
    /// <param name="rect">Screen-space panel area.</param>
    /// <param name="tint">The glass ink; <see langword="null"/> for the theme's.</param>
    /// <param name="blur">Design-space blur radius; <see langword="null"/> for the theme's.</param>
    /// <param name="border">The hairline; <see langword="null"/> for the theme's; a transparent one draws no border.</param>
    public static void Glass(
        UiPainter painter,
        UiTheme theme,
        UiRect rect,
        Bgra32? tint = null,
        float? blur = null,
        Bgra32? border = null)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(theme);
        var context = painter.Context;
        // The backdrop is drawn before the border so the hairline sits on top of the glass.
        painter.DrawBackdrop(rect, context.Px(blur ?? theme.GlassBlur), tint ?? theme.Panel, 1f);
        var stroke = border ?? theme.Border;
        // A border with zero alpha skips the stroke call entirely.
        if (stroke.A > 0)
        {
            painter.StrokeRect(rect, painter.Context.Px(1f), stroke, UiBlend.Alpha);
        }
    }

    /// <summary>
    /// Draws the full-screen vignette — a top-to-bottom darkening, a left-to-right veil and an optional radial accent
    /// glow, <see cref="VignetteStyle"/>-keyed (<c>gold-standard.md</c> §7.5).
    /// </summary>
    /// <param name="painter">The record being appended.</param>
    /// <param name="rect">Screen-space area — the whole frame.</param>
    /// <param name="style">Stop ladder: <see cref="VignetteStyle.Menu"/> or the deeper <see cref="VignetteStyle.Launcher"/>;
    /// the glow is <see cref="VignetteStyle.Menu"/>-only.</param>
    /// <param name="glow">false suppresses the radial accent glow.</param>
    public static void Vignette(UiPainter painter, UiRect rect, VignetteStyle style = VignetteStyle.Menu, bool glow = true)
    {
        ArgumentNullException.ThrowIfNull(painter);
        var launcher = style == VignetteStyle.Launcher;

        // These stops darken the top, ease through the middle and deepen again at the bottom.
        // Every Launcher value is equal or darker so that style reads heavier.
        Span<UiGradientStop> vertical =
        [
            new(0f, UiPalette.InkAt(launcher ? 0.92f : 0.85f)),
            new(launcher ? 0.42f : 0.38f, UiPalette.InkAt(launcher ? 0.6f : 0.55f)),
            new(launcher ? 0.75f : 0.7f, UiPalette.InkAt(launcher ? 0.2f : 0.15f)),
            new(1f, UiPalette.InkAt(launcher ? 0.55f : 0.45f)),
        ];
        painter.FillGradient(rect, vertical);

        // This veil is clear between about 0.2 and 0.6 across and dark at both edges. The right
        // edge is the darker one.
        Span<UiGradientStop> horizontal =
        [
            new(0f, UiPalette.InkAt(launcher ? 0.9f : 0.85f)),
            new(launcher ? 0.2f : 0.18f, UiPalette.InkAt(0f)),
            new(0.6f, UiPalette.InkAt(0f)),
            new(1f, UiPalette.InkAt(launcher ? 0.92f : 0.9f)),
        ];
        painter.FillGradient(rect, horizontal, UiGradientDirection.Horizontal);

        // The glow is drawn only for Menu. Passing glow=true with Launcher still draws no glow.
        if (glow && !launcher)
        {
            // The glow centre sits right of centre and slightly above, at 65% across and 45% down.
            var center = new UiVec2(rect.X + (rect.Width * 0.65f), rect.Y + (rect.Height * 0.45f));
            Span<UiGradientStop> radial = [new(0f, UiPalette.AccentAt(0.06f)), new(1f, UiPalette.AccentAt(0f))];
            painter.FillRadialGradient(rect, center, new UiVec2(rect.Width * 0.65f * 0.7778175f, rect.Height * 0.55f * 0.7778175f), radial);
        }
    }

    /// <summary>
    /// Draws text with a cheap 8-sample ring blur plus a crisp pass: the ring supplies a soft halo around the text.
    /// Deterministic — fixed angles and ring radius, no game clock.
    /// </summary>
    /// <param name="painter">The record being appended.</param>
    /// <param name="font">The display face.</param>
    /// <param name="text">The wordmark text.</param>
    /// <param name="topLeft">Top-left of the text box.</param>
    /// <param name="sizePx">Screen-space pixel height.</param>
    /// <param name="color">Ink; the ring draws the same ink at reduced alpha, spread 60% of the blur radius.</param>
    /// <param name="trackingEm">Extra advance per glyph, em fraction.</param>
    /// <param name="blurPx">Blur radius in pixels — ring spread is <c>blurPx × 0.6</c>; below 0.5 the text draws
    /// crisp only.</param>
    /// <remarks>
    /// Ring weight grows with the radius up to 10px: the ring takes alpha from the crisp pass so the halo reads
    /// heavier at larger radii.
    /// </remarks>
    public static void BlurredText(
        UiPainter painter,
        UiFont font,
        string text,
        UiVec2 topLeft,
        float sizePx,
        Bgra32 color,
        float trackingEm,
        float blurPx)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(font);
        // Below 0.5 px the ring offsets (0.6 × blur) would be under 0.3 px, so a single crisp draw
        // at full alpha is used instead.
        if (blurPx < 0.5f)
        {
            painter.DrawLabel(font, text.AsSpan(), topLeft, sizePx, color, trackingEm);
            return;
        }

        // The ring weight tracks the radius, saturating at 10px.
        var weight = Math.Clamp(blurPx / 10f, 0f, 1f);
        // Alpha is truncated to a byte. With A=255 and blurPx=5, weight is 0.5, so crisp alpha is
        // 255×0.7 = 178 and each ring sample is 255×0.3/4.4 = 17.
        var crispAlpha = (byte)(color.A * (1f - (0.6f * weight)));
        var ringAlpha = (byte)(color.A * 0.6f * weight / 4.4f);
        // The eight samples sit 45° apart on a circle of radius 0.6 × blurPx.
        for (var sample = 0; sample < 8; sample++)
        {
            var angle = sample * 2f * MathF.PI / 8f;
            var offset = new UiVec2(MathF.Cos(angle) * blurPx * 0.6f, MathF.Sin(angle) * blurPx * 0.6f);
            painter.DrawLabel(font, text.AsSpan(), topLeft + offset, sizePx, color.WithAlpha(ringAlpha), trackingEm);
        }

        // The crisp pass is drawn last so it sits on top of the halo.
        painter.DrawLabel(font, text.AsSpan(), topLeft, sizePx, color.WithAlpha(crispAlpha), trackingEm);
    }

    /// <summary>
    /// The §6.1 accent bloom — a soft wash that travels the screen left→right, under the content (paint it first).
    /// </summary>
    /// <param name="painter">The record being appended.</param>
    /// <param name="screen">The screen rect the sweep travels.</param>
    /// <param name="progress">Travel fraction 0→1.</param>
    /// <param name="opacity">0→1 envelope; near zero draws nothing.</param>
    public static void Sweep(UiPainter painter, UiRect screen, float progress, float opacity)
    {
        ArgumentNullException.ThrowIfNull(painter);
        // A near-zero envelope returns before any draw, so a faded-out sweep adds nothing to the
        // record.
        if (opacity <= 0.002f)
        {
            return;
        }

        var context = painter.Context;
        var width = context.Px(420f);
        // The band travels from fully off the left edge at progress 0 (x = X − width) to just past
        // the right edge at progress 1 (x = X + Width). For a 1920-wide screen and a 420 px band,
        // x runs from −420 to 1920.
        var x = screen.X - width + ((screen.Width + width) * progress);
        // This is the band's middle, always x + width/2. The core and the line below are centred
        // on it.
        var centerX = (screen.X - (width * 0.5f)) + ((screen.Width + width) * progress);

        // The wash peaks in the band's middle at 22% of the opacity and fades to nothing at both
        // ends.
        Span<UiGradientStop> gradient = [new(0f, UiPalette.AccentAt(0f)), new(0.5f, UiPalette.AccentAt(0.22f * opacity)), new(1f, UiPalette.AccentAt(0f))];
        painter.FillGradient(new UiRect(x, screen.Y, width, screen.Height), gradient, UiGradientDirection.Horizontal);
        var soft = context.Px(28f);
        // This 56 px core is blended additively, so it brightens whatever is already under it
        // instead of covering it.
        painter.FillGradient(
            new UiRect(centerX - soft, screen.Y, soft * 2f, screen.Height),
            [new UiGradientStop(0f, UiPalette.AccentAt(0f)), new UiGradientStop(0.5f, UiPalette.AccentAt(0.6f * opacity)), new UiGradientStop(1f, UiPalette.AccentAt(0f))],
            UiGradientDirection.Horizontal,
            UiBlend.Additive);
        // A 2 px accent line at full envelope opacity marks the exact centre.
        painter.FillRect(new UiRect(centerX - context.Px(1f), screen.Y, context.Px(2f), screen.Height), UiPalette.AccentAt(opacity), UiBlend.Alpha);
    }
}
