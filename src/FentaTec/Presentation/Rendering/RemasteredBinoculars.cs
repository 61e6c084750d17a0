/*
 * Draws a binocular optics overlay from one frame's view data: edge bars and corner ticks around
 * an inset frame, a compass strip, a centre reticle, a marker for each on-screen contact, and a
 * footer with a label and a magnification and range readout. Load must succeed first, because it
 * fills the font and theme fields, and Draw returns at once while the body face is null. The
 * compass strip is drawn only when a theme was loaded. Contact tags use the display face when
 * there is one and fall back to the body face otherwise.
 */
using System.Globalization;
using System.IO;
using FentaTec.Core;
using FentaTec.Core.Graphics;
using FentaTec.Core.Diagnostics;
using FentaTec.Game.Player;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Kit;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;
using FentaTec.Presentation.Text;

namespace FentaTec.Presentation.Rendering;

/// <summary>One frame of remastered optics, decoupled from gameplay internals.</summary>
public readonly record struct RemasteredBinocularView(
    float HeadingRadians,
    float Magnification,
    IReadOnlyList<EnemyOverlayBox> Contacts,
    float Seconds,
    float? RangeMetres);

/// <summary>
/// Pure-data remastered optics: compass strip, reticle, corner brackets and
/// contact markers with range tags. Never reads player state.
/// </summary>
public sealed class RemasteredBinoculars
{
    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    /// <summary>
    /// Only Load assigns this field, and it also serves as the readiness flag that IsReady and Draw
    /// test.
    /// </summary>
    private UiFont? _body;
    private UiFont? _display;
    private UiTheme? _theme;

    public RemasteredBinoculars(IGraphicsDevice device, IFentaTecLogger logger)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(logger);
        _device = device;
        _logger = logger;
    }

    public bool IsReady => _body is not null;

    /// <summary>
    /// Returns false and logs a warning when no typography is available or loading it fails with an
    /// I/O or data error; calling it again after a success reassigns all three fields.
    /// </summary>
    public bool Load()
    {
        if (!UiFontLibrary.TypographyAvailable)
        {
            _logger.Warning("Hud",
                $"No interface font at {UiFontLibrary.FontsDirectory}; the remastered binoculars cannot draw.");
            return false;
        }

        // Only IOException and InvalidDataException are caught here; any other exception
        // propagates to the caller.
        try
        {
            IgiTypography typography = UiFontLibrary.Typography(_device);
            _theme = typography.CreateTheme();
            _body = typography.Body;
            _display = typography.Display;
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            _logger.Warning("Hud", $"Could not load the remastered binoculars' faces: {ex.Message}");
            return false;
        }
    }

    public void Draw(SpriteBatch batch, in RemasteredBinocularView view, int screenWidth, int screenHeight)
    {
        ArgumentNullException.ThrowIfNull(batch);
        // The field is copied to a local so that the null test and the later drawing calls see the
        // same face.
        UiFont? body = _body;
        if (body is null)
            return;

        // Screen sizes are clamped to at least 1 so the layout never receives a zero or negative
        // dimension.
        var layout = new LayoutContext(Math.Max(1, screenWidth), Math.Max(1, screenHeight));
        UiPainter painter = RhiPainterExtensions.Create(batch, layout);
        // The frame starts at (inset, inset) and is the safe area shrunk by the inset on every
        // side; with Px(30) = 30 and a 1920 by 1080 safe area it is 1860 by 1020 at (30, 30).
        float inset = layout.Px(30f);
        var frame = new UiRect(
            inset,
            inset,
            layout.SafeRect.Width - inset * 2f,
            layout.SafeRect.Height - inset * 2f);
        // A 2-unit bar is drawn along the frame top at alpha 190, and a fainter one at alpha 120
        // sits flush with the frame bottom.
        painter.FillRect(
            new UiRect(frame.X, frame.Y, frame.Width, layout.Px(2f)),
            Signal.WithAlpha(190), UiBlend.Alpha);
        painter.FillRect(
            new UiRect(frame.X, frame.Bottom - layout.Px(2f), frame.Width, layout.Px(2f)),
            Signal.WithAlpha(120), UiBlend.Alpha);
        DrawCornerTicks(painter, layout, frame, Signal.WithAlpha(170));

        if (_theme is not null)
            HudCompassStrip.Draw(painter, layout, _theme, view.HeadingRadians);

        // The reticle is centred on the safe area rather than on the frame.
        float centreX = layout.SafeRect.X + layout.SafeRect.Width * 0.5f;
        float centreY = layout.SafeRect.Y + layout.SafeRect.Height * 0.5f;
        DrawReticle(painter, layout, centreX, centreY);
        // The same local receives each clipped box, and any contact that fails to clip to the
        // viewport is skipped without drawing.
        EnemyOverlayBox target = default;
        foreach (EnemyOverlayBox rawTarget in view.Contacts)
        {
            // Clipping uses the unclamped screen width and height, not the layout's clamped
            // values.
            if (!rawTarget.TryClipToViewport(screenWidth, screenHeight, out target))
                continue;
            DrawContactMarker(painter, layout, target, view.Seconds);
        }

        // Only finite ranges strictly between 0 and 1000 print in whole metres, so 245.6 gives
        // "RANGE  246M"; null, NaN, zero, negative and 1000 or more all print "RANGE  1000+M".
        string rangeText = view.RangeMetres is { } range && float.IsFinite(range) && range > 0f && range < 1000f
            ? string.Create(CultureInfo.InvariantCulture, $"RANGE  {range:0}M") : "RANGE  1000+M";
        // A non-finite or non-positive magnification falls back to 1, and it prints with one
        // decimal, so 4 gives "x4.0".
        float magnification = float.IsFinite(view.Magnification) && view.Magnification > 0f
            ? view.Magnification : 1f;
        // Both footer texts sit 48 units above the frame bottom: the label 18 units in from the
        // left edge, and the readout starting 250 units left of the right edge.
        UiVectors.DrawTracked(
            painter, body, "OPTICS // BINOCULAR".AsSpan(),
            new UiVec2(frame.X + layout.Px(18f), frame.Bottom - layout.Px(48f)),
            layout.Px(15f), Signal, layout.Px(2f));
        painter.DrawText(
            body, string.Create(CultureInfo.InvariantCulture, $"x{magnification:0.0}    {rangeText}").AsSpan(),
            new UiVec2(frame.Right - layout.Px(250f), frame.Bottom - layout.Px(48f)),
            layout.Px(15f), Text, UiBlend.Alpha);
    }

    /// <summary>
    /// Team contacts are green and disabled ones blue; every other marker value falls through to
    /// red.
    /// </summary>
    private static Bgra32 MarkerColour(BinocularMarkerColor marker) => marker switch
    {
        BinocularMarkerColor.Team => Bgra32.FromRgb(120, 235, 140),
        BinocularMarkerColor.Disabled => Bgra32.FromRgb(120, 170, 255),
        _ => Bgra32.FromRgb(255, 72, 72)
    };

    private void DrawContactMarker(
        UiPainter painter,
        LayoutContext context,
        EnemyOverlayBox target,
        float seconds)
    {
        // Alpha is clamped to the range 0 to 1, and a contact at zero alpha draws nothing at all,
        // not even its ring.
        float alpha = Math.Clamp(target.Alpha, 0f, 1f);
        if (alpha <= 0f)
            return;

        float centreX = (target.Left + target.Right) * 0.5f;
        Bgra32 colour = MarkerColour(target.Marker);

        // Engagement response is mechanical, not decorative: radar lock blooms a
        // short-lived ring while the remastered mark remains perfectly centred.
        if (target.PulseScale > 1.05f)
        {
            float centreY = (target.Top + target.Bottom) * 0.5f;
            // The ring radius grows with the pulse; at PulseScale 3 it is Px(9) × 3 × 0.5 = 13.5
            // units.
            float radius = context.Px(9f) * target.PulseScale * 0.5f;
            // Ring opacity is (scale − 1) / 10 clamped, then scaled by alpha and 0.7; at scale 3
            // and alpha 1 that is 0.14, and the byte cast truncates 35.7 to 35.
            float pulseAlpha = Math.Clamp((target.PulseScale - 1f) / 10f, 0f, 1f) * alpha * 0.7f;
            UiVectors.StrokeRing(
                painter, new UiVec2(centreX, centreY), radius,
                MathF.Max(1f, context.Px(2f)),
                colour.WithAlpha((byte)(255f * pulseAlpha)), 22);
        }

        // A distinct heads-up target mark floats above the body and points at it:
        // a chevron bobbing gently. It reads at a glance regardless of the
        // target's shape, so the player sees instantly who is enemy and who is
        // friendly. Drawn at a fixed scale so a soldier and a tank look alike.
        float bob = context.Px(4f) * MathF.Sin(seconds * 2.2f + target.TargetId);
        // The chevron sits 7 units above the box top and bobs up to 4 units either way, with a
        // period of about 2.86 s; adding TargetId to the phase keeps different contacts from
        // moving in step.
        float markY = target.Top - context.Px(7f) + bob;
        var chevron = new UiVec2(centreX, markY);
        float chevronHalfWidth = context.Px(9f);
        float chevronHeight = context.Px(11f);
        // A dark underlay keeps the mark legible against bright skies and snow.
        UiVectors.DrawChevron(
            painter,
            new UiVec2(chevron.X, chevron.Y + context.Px(1.5f)),
            chevronHalfWidth + context.Px(1.5f),
            chevronHeight + context.Px(2f),
            Bgra32.FromRgba(0, 0, 0, (byte)(130f * alpha)));
        // The coloured chevron is drawn after the dark underlay, which is lowered 1.5 units and
        // enlarged, so the underlay shows only as a rim.
        UiVectors.DrawChevron(
            painter, chevron, chevronHalfWidth, chevronHeight,
            colour.WithAlpha((byte)(255f * alpha)));

        // Range sits in a small tag above the mark, in metres.
        string rangeText = $"{MathF.Max(0f, target.DistanceMetres):0}M";
        float rangeSize = context.Px(15f);
        // The null-forgiving operator holds because this method is reached only from Draw after
        // its body-face check.
        UiFont label = _display ?? _body!;
        // The tag is placed so that its bottom sits 4 units above chevron.Y − chevronHeight, at
        // the label face's line height for that size.
        float rangeTop = chevron.Y - chevronHeight - label.LineHeight(rangeSize) - context.Px(4f);
        DrawGlowLabel(painter, rangeText, centreX, rangeTop, rangeSize, alpha);
    }

    /// <summary>
    /// A centred label with a dark outline and a glow in the remastered house
    /// signal. Without an SDF face, a dark re-stamp one pixel off stands in for
    /// the halo.
    /// </summary>
    private void DrawGlowLabel(
        UiPainter painter,
        string text,
        float centreX,
        float topY,
        float size,
        float alpha)
    {
        // The near-white fill carries the contact's alpha, so tags fade together with their
        // chevrons.
        Bgra32 fill = Bgra32.FromRgb(238, 246, 250).WithAlpha((byte)(255f * alpha));
        UiFont? display = _display;
        if (display is not null)
        {
            float width = display.MeasureWidth(text.AsSpan(), size);
            var origin = new UiVec2(centreX - width * 0.5f, topY);
            // The outline opacity and the glow intensity both scale with alpha, and the glow takes
            // the Signal colour.
            var glow = SdfTextParams.Plain(display.Atlas.SdfPadding)
                .WithOutline(Bgra32.FromRgba(0, 0, 0, (byte)(190f * alpha)), 0.18f)
                .WithGlow(Signal, width: 0.5f, intensity: 0.5f * alpha);
            painter.DrawText(
                display, text.AsSpan(), origin, size,
                fill, ref glow);
            // Returning here keeps the fallback stamp from also being drawn over the SDF text.
            return;
        }

        // No SDF face: approximate the glow with a darker re-stamp offset slightly.
        UiFont? body = _body;
        // The shadow is offset by a fixed 1 pixel right and down, not scaled through Px, and is
        // drawn before the fill; with neither face loaded, nothing is drawn.
        if (body is not null)
        {
            float width = body.MeasureWidth(text.AsSpan(), size);
            Bgra32 bloom = Bgra32.FromRgba(0, 0, 0, (byte)(170f * alpha));
            painter.DrawText(body, text.AsSpan(),
                new UiVec2(centreX - width * 0.5f + 1f, topY + 1f), size, bloom);
            painter.DrawText(body, text.AsSpan(),
                new UiVec2(centreX - width * 0.5f, topY), size,
                fill);
        }
    }

    /// <summary>
    /// Four arms of Px(24) each start Px(10) out from the centre; with Px 1:1 the left arm spans
    /// centre − 34 to centre − 10. A ring of radius 3.4 at alpha 150 and an accent dot sit inside
    /// the gap.
    /// </summary>
    private static void DrawReticle(UiPainter painter, LayoutContext context, float centreX, float centreY)
    {
        Bgra32 colour = Signal.WithAlpha(210);
        float arm = context.Px(24f);
        float gap = context.Px(10f);
        float thickness = MathF.Max(1f, context.Px(1.5f));
        painter.FillRect(new UiRect(centreX - gap - arm, centreY - thickness * 0.5f, arm, thickness), colour, UiBlend.Alpha);
        painter.FillRect(new UiRect(centreX + gap, centreY - thickness * 0.5f, arm, thickness), colour, UiBlend.Alpha);
        painter.FillRect(new UiRect(centreX - thickness * 0.5f, centreY - gap - arm, thickness, arm), colour, UiBlend.Alpha);
        painter.FillRect(new UiRect(centreX - thickness * 0.5f, centreY + gap, thickness, arm), colour, UiBlend.Alpha);
        UiVectors.StrokeRing(
            painter,
            new UiVec2(centreX, centreY),
            context.Px(3.4f),
            MathF.Max(1f, context.Px(1.2f)),
            colour.WithAlpha(150),
            22);
        UiVectors.FillDisc(
            painter,
            new UiVec2(centreX, centreY),
            MathF.Max(1f, context.Px(1.6f)),
            Accent,
            16);
    }

    /// <summary>
    /// Each corner gets a horizontal and a vertical bar of Px(28) that meet at the corner as an
    /// inward-facing L, making eight rectangles in all.
    /// </summary>
    private static void DrawCornerTicks(UiPainter painter, LayoutContext context, UiRect frame, Bgra32 colour)
    {
        float arm = context.Px(28f);
        float thickness = MathF.Max(1f, context.Px(2f));
        painter.FillRect(new UiRect(frame.X, frame.Y, arm, thickness), colour, UiBlend.Alpha);
        painter.FillRect(new UiRect(frame.X, frame.Y, thickness, arm), colour, UiBlend.Alpha);
        painter.FillRect(new UiRect(frame.Right - arm, frame.Y, arm, thickness), colour, UiBlend.Alpha);
        painter.FillRect(new UiRect(frame.Right - thickness, frame.Y, thickness, arm), colour, UiBlend.Alpha);
        painter.FillRect(new UiRect(frame.X, frame.Bottom - thickness, arm, thickness), colour, UiBlend.Alpha);
        painter.FillRect(new UiRect(frame.X, frame.Bottom - arm, thickness, arm), colour, UiBlend.Alpha);
        painter.FillRect(new UiRect(frame.Right - arm, frame.Bottom - thickness, arm, thickness), colour, UiBlend.Alpha);
        painter.FillRect(new UiRect(frame.Right - thickness, frame.Bottom - arm, thickness, arm), colour, UiBlend.Alpha);
    }

    private static Bgra32 Text => UiPalette.Text;

    private static Bgra32 Accent => UiPalette.Accent;

    /// <summary>
    /// Signal is the palette's Success colour and drives the bars, ticks, reticle, footer label and
    /// tag glow.
    /// </summary>
    private static Bgra32 Signal => UiPalette.Success;
}
