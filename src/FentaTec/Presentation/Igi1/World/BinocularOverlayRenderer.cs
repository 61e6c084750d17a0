/*
 * Draws the binocular view as layers in a fixed order, so each layer covers the one before. The
 * order is the range read-out, then the scan-line columns, then the frame sprite over both, then
 * the sight brackets and crosshair, the rotated target outlines and the compass strip. The font
 * and the frame sprite come from delegates that are called at draw time, and each step that needs
 * one returns early when it yields null. The only mutable state is the sweep, ticked with the
 * simulation tick on each Draw call. Brackets and target boxes share one helper that turns a line
 * segment into a thin quad.
 */
using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.Formats.Sprites;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1.World;

/// <summary>
/// Draws the binoculars overlay: scan-line reveal, lens frame, sight brackets,
/// crosshair lines, target boxes, compass strip and range read-out.
/// </summary>
internal sealed class BinocularOverlayRenderer
{
    /// <summary>
    /// Called again on every draw rather than cached, so it may return null; the range read-out and
    /// the compass then draw nothing.
    /// </summary>
    private readonly Func<BitmapTextRenderer?> _font;
    private readonly Func<string, SpriteResource?> _globalSprite;

    /// <summary>
    /// Scan-line reveal state, advanced once per drawn frame.
    /// </summary>
    private readonly BinocularSweep _binocularSweep = new();

    public BinocularOverlayRenderer(
        Func<BitmapTextRenderer?> font,
        Func<string, SpriteResource?> globalSprite)
    {
        _font = font;
        _globalSprite = globalSprite;
    }

    /// <summary>
    /// Draw order sets the layering: the range text and the sweep columns go down first so the
    /// frame sprite drawn next covers them, and the sights, targets and compass come last so they
    /// stay on top of the frame.
    /// </summary>
    public void Draw(
        SpriteBatch batch,
        int screenWidth,
        int screenHeight,
        IReadOnlyList<EnemyOverlayBox>? targets,
        float headingRadians,
        int simulationTick,
        float? rangeMetres)
    {
        DrawNativeBinocularRange(batch, screenWidth, screenHeight, rangeMetres);

        // Scan-line reveal columns, drawn beneath the binocular frame.
        foreach (BinocularSweepColumn column in _binocularSweep.Tick(simulationTick))
        {
            // Columns of zero or negative height would produce empty or inverted rectangles, so
            // they are skipped.
            if (column.Height <= 0f)
                continue;

            // Phase ramps 0 → 1 (black → green).
            var scanColour = Bgra32.FromRgb(
                0,
                (byte)Math.Clamp(MathF.Round(column.Phase * 128f), 0f, 128f),
                0);

            // Column geometry is normalised, so it is scaled by the screen size; X 0.5 on a
            // 1280-wide screen lands at pixel 640.
            batch.FillRect(new(
                column.X * screenWidth,
                column.Y * screenHeight,
                column.Width * screenWidth,
                column.Height * screenHeight),
                scanColour);
        }

        DrawRetailBinocularFrame(batch, screenWidth, screenHeight);

        float centreX = screenWidth * 0.5f;
        float centreY = screenHeight * 0.5f;
        var green = new Bgra32(64, 160, 64, 210);
        // Floored at 1 so bracket strokes never go thinner than one pixel on small screens.
        float scale = MathF.Max(1f, UiScale.For(screenWidth, screenHeight));
        // For a 1280x960 screen this gives brackets 120px either side of centre, an arm step of
        // 20px (width/64) and an arm depth of 20px (height/48).
        float stubHalfWidth = screenWidth * 0.09375f;
        float armStep = screenWidth * 0.015625f;
        float armDepth = screenHeight * 0.020833334f;

        // The left bracket uses positive scales, so its strip runs from 10px to 40px further left
        // of its origin and opens toward the centre.
        DrawSightBracket(
            batch,
            centreX - stubHalfWidth,
            centreY,
            armStep,
            armDepth,
            scale,
            green);
        // Negating both scales mirrors the strip, so this bracket extends right of its origin and
        // opens toward the centre too.
        DrawSightBracket(
            batch,
            centreX + stubHalfWidth,
            centreY,
            -armStep,
            -armDepth,
            scale,
            green);
        // Full-screen one-pixel crosshair lines, centred on the half-pixel so they straddle the
        // exact centre.
        batch.FillRect(new(0, centreY - 0.5f, screenWidth, 1f), green);
        batch.FillRect(new(centreX - 0.5f, 0, 1f, screenHeight), green);

        if (targets is not null)
        {
            foreach (var target in targets)
            {
                // Boxes wholly off-screen are skipped before any geometry is built.
                if (target.IntersectsViewport(screenWidth, screenHeight))
                    DrawTargetBox(batch, target, MarkerColour(target.Marker));
            }
        }

        DrawBinocularCompass(batch, screenWidth, screenHeight, headingRadians);
    }

    /// <summary>
    /// Green and blue markers keep their colour; any other marker draws dark red.
    /// </summary>
    private static Bgra32 MarkerColour(BinocularMarkerColor marker) => marker switch
    {
        BinocularMarkerColor.Team => Bgra32.FromRgb(0, 255, 0),
        BinocularMarkerColor.Disabled => Bgra32.FromRgb(0, 0, 255),
        _ => Bgra32.FromRgb(128, 0, 0)
    };

    /// <summary>
    /// Binocular compass strip: 64 bearings of five-and-five-eighths degrees
    /// laid in a horizontal band, with a longer cardinal tick and letter every
    /// 90° and a caret at the centre of the strip.
    /// </summary>
    private void DrawBinocularCompass(
        SpriteBatch batch,
        int screenWidth,
        int screenHeight,
        float headingRadians)
    {
        // A zero-sized screen or a missing font means nothing can be laid out, so the strip is
        // skipped entirely.
        if (screenWidth <= 0 || screenHeight <= 0
            || _font() is not { } font)
        {
            return;
        }

        float scale = UiScale.For(screenWidth, screenHeight);
        // The strip runs from this X to X plus stripWidth; fraction 0.5 lands at its midpoint,
        // which is where the carets sit.
        float stripCentreX = screenWidth * 0.625f;
        float stripCentreY = screenHeight * 0.7916667f;
        float stripWidth = screenWidth * 0.28125f;
        if (stripWidth <= 0f)
        {
            return;
        }

        float lineHeight = font.LineHeight * scale;
        // The band height makes room for a label line above and below the ticks plus 26 scaled
        // pixels of padding.
        float halfHeight = 2f * lineHeight + 26f * scale;
        // Ticks are centred on halfTop, half a band below stripCentreY; halfBottom is the band's
        // lower edge, where the lower caret sits.
        float halfTop = stripCentreY + halfHeight * 0.5f;
        float halfBottom = stripCentreY + halfHeight;
        float tick = MathF.Max(1f, scale);
        var colour = new Bgra32(64, 160, 64, 255);

        float headingDegrees = RemasteredHudPresentation.HeadingDegrees(headingRadians);
        const int headingStepCount = 64;
        const float headingStepDegrees = 360f / headingStepCount;
        // Each step is 5.625°: steps 0, 16, 32 and 48 are the cardinals, steps 8, 24, 40 and 56
        // the 45° points, and all others are short ticks.
        for (int i = 0; i < headingStepCount; i++)
        {
            float stepDegrees = i * headingStepDegrees;
            float tickHeight;
            int cardinal = -1;
            // i >> 4 maps steps 0, 16, 32 and 48 to cardinal indices 0 to 3.
            if ((i & 0xF) == 0)
            {
                tickHeight = 12f * scale;
                cardinal = i >> 4;
            }
            else if ((i & 0x7) == 0)
            {
                tickHeight = 8f * scale;
            }
            else
            {
                tickHeight = 4f * scale;
            }

            // Adding 0.5 puts the current heading at mid-strip, and Frac wraps any offset,
            // negative ones included, into [0, 1). Heading 350° and bearing 0° give -0.972 + 0.5 =
            // -0.472, which wraps to 0.528, just right of the carets.
            float fraction = Frac((stepDegrees - headingDegrees) / 360f + 0.5f);
            float preciseX = stripCentreX + fraction * stripWidth;
            float halfExtent = tickHeight * 0.5f;
            float top = halfTop - halfExtent;
            float bottom = halfTop + halfExtent;
            batch.FillRect(
                new RectF(preciseX - tick * 0.5f, top, tick, tickHeight),
                colour);

            if (cardinal >= 0)
            {
                // Each cardinal letter is drawn twice, above the tick and below it, with a gap of
                // two scaled pixels.
                ReadOnlySpan<char> label = CompassCardinals[cardinal];
                font.DrawCentered(batch, label, preciseX, top - lineHeight - 2f * scale, colour, scale, scale, BlendMode.AlphaBlend);
                font.DrawCentered(batch, label, preciseX, bottom + 2f * scale, colour, scale, scale, BlendMode.AlphaBlend);
            }
        }

        // Heading indicator carets at the horizontal centre of the strip.
        float carets = preciseCenterX(stripCentreX, stripWidth);
        // The upper caret's apex points down toward the ticks and the lower one points up, so the
        // two frame the heading position from both sides.
        float caretHalf = 4f * scale;
        FillTriangle(batch, new Point2(carets, stripCentreY + caretHalf), new Point2(carets - caretHalf, stripCentreY), new Point2(carets + caretHalf, stripCentreY), colour);
        FillTriangle(batch, new Point2(carets, halfBottom - caretHalf), new Point2(carets - caretHalf, halfBottom), new Point2(carets + caretHalf, halfBottom), colour);

        return;

        // Local helper for the midpoint of the strip, matching where fraction 0.5 places the
        // current heading.
        static float preciseCenterX(float centre, float width) => centre + width * 0.5f;
    }

    /// <summary>Fractional part of <paramref name="value"/>, in [0, 1).</summary>
    private static float Frac(float value) => value - MathF.Floor(value);

    /// <summary>
    /// Indexed by step / 16, so index 0 is bearing 0° and each next entry is 90° further round.
    /// </summary>
    private static readonly string[] CompassCardinals = ["N", "E", "S", "W"];

    private static void FillTriangle(
        SpriteBatch batch,
        Point2 apex,
        Point2 baseA,
        Point2 baseB,
        Bgra32 colour)
    {
        // One quad whose fourth corner collapses onto the apex.
        batch.DrawQuad(
            TextureHandle.None,
            new Vertex2D(baseA.X, baseA.Y, 0, 0, colour),
            new Vertex2D(baseB.X, baseB.Y, 1, 0, colour),
            new Vertex2D(apex.X, apex.Y, 1, 1, colour),
            new Vertex2D(apex.X, apex.Y, 0, 1, colour));
    }

    private readonly record struct Point2(float X, float Y);

    /// <summary>
    /// Draws the binocular frame sprite stretched past the screen edges; the
    /// right glass mirrors the left.
    /// </summary>
    private void DrawRetailBinocularFrame(SpriteBatch batch, int screenWidth, int screenHeight)
    {
        // A missing sprite or one with no frames leaves the view without a frame; the first frame
        // is the only one used.
        if (_globalSprite("binoculars.spr") is not { Asset.Frames.Count: > 0 } sprite)
            return;

        SpriteFrame frame = sprite.Asset.Frames[0];
        // fill is the overhang beyond each screen edge. With a 1280-wide screen and a 256-wide
        // frame, fill is 5, and the left copy spans x = -5 to 640.
        float fill = screenWidth / (float)frame.Width;
        float leftScale = (screenWidth * 0.5f + fill) / frame.Width;
        // The vertical scale stretches the frame from -fill to screenHeight + fill, so the
        // overhang is the same on all sides.
        float scaleY = (screenHeight + (fill * 2f)) / frame.Height;
        Bgra32 colour = BitmapTextRenderer.NeutralColor;
        sprite.DrawFrame(batch, ref frame, -fill, -fill, leftScale, scaleY, colour, BlendMode.AlphaBlend);
        // Anchored at the right overhang with a negative X scale, this copy runs back leftward to
        // the screen centre and meets the left copy there.
        sprite.DrawFrame(batch, ref frame, screenWidth + fill, -fill, -leftScale, scaleY, colour, BlendMode.AlphaBlend);
    }

    /// <summary>
    /// Unit polyline for a sight bracket: a short stub, a long vertical arm and a second stub,
    /// three segments in all.
    /// </summary>
    private static readonly (float X, float Y)[] ArmStrip =
        [(-0.5f, -2.5f), (-2f, -2.5f), (-2f, 2.5f), (-0.5f, 2.5f)];

    private static void DrawTargetBox(
        SpriteBatch batch,
        EnemyOverlayBox target,
        Bgra32 colour)
    {
        float centreX = (target.Left + target.Right) * 0.5f;
        float centreY = (target.Top + target.Bottom) * 0.5f;
        // PulseScale grows or shrinks the box about its centre. The rotation below is also applied
        // about that centre, so the box spins in place.
        float halfWidth = (target.Right - target.Left) * 0.5f * target.PulseScale;
        float halfHeight = (target.Bottom - target.Top) * 0.5f * target.PulseScale;
        float cos = MathF.Cos(target.RotationRadians);
        float sin = MathF.Sin(target.RotationRadians);

        Point2 TopLeft() => Rotate(centreX, centreY, -halfWidth, -halfHeight, cos, sin);
        Point2 TopRight() => Rotate(centreX, centreY, halfWidth, -halfHeight, cos, sin);
        Point2 BottomRight() => Rotate(centreX, centreY, halfWidth, halfHeight, cos, sin);
        Point2 BottomLeft() => Rotate(centreX, centreY, -halfWidth, halfHeight, cos, sin);

        var a = TopLeft();
        var b = TopRight();
        var c = BottomRight();
        var d = BottomLeft();
        // Stroke width follows the unscaled box size: a box 40px on its short side gets 2.2px,
        // clamped to the range 1 to 3px.
        float thickness = Math.Clamp(MathF.Min(target.Right - target.Left, target.Bottom - target.Top)
            * 0.055f, 1f, 3f);
        // Target alpha is clamped and multiplied into the marker's own alpha; alpha 255 at 0.5
        // truncates to 127.
        var outlineColour = colour.WithAlpha((byte)(colour.A * Math.Clamp(target.Alpha, 0f, 1f)));
        DrawSegment(batch, a, b, thickness, outlineColour);
        DrawSegment(batch, b, c, thickness, outlineColour);
        DrawSegment(batch, c, d, thickness, outlineColour);
        DrawSegment(batch, d, a, thickness, outlineColour);
    }

    /// <summary>
    /// Standard 2D rotation of the offset (x, y) by the precomputed cos and sin, then translated
    /// back to the centre.
    /// </summary>
    private static Point2 Rotate(float centreX, float centreY, float x, float y, float cos, float sin) => new(
            centreX + (x * cos) - (y * sin),
            centreY + (x * sin) + (y * cos));

    private static void DrawSightBracket(
        SpriteBatch batch,
        float originX,
        float originY,
        float scaleX,
        float scaleY,
        float thickness,
        Bgra32 colour)
    {
        // Each ArmStrip point is scaled per axis and offset from the origin, and consecutive
        // points are joined, so four points give three segments.
        Point2 previous = new(originX + (ArmStrip[0].X * scaleX), originY + (ArmStrip[0].Y * scaleY));
        for (int i = 1; i < ArmStrip.Length; i++)
        {
            Point2 next = new(originX + (ArmStrip[i].X * scaleX), originY + (ArmStrip[i].Y * scaleY));
            DrawSegment(batch, previous, next, thickness, colour);
            previous = next;
        }
    }

    private static void DrawSegment(
        SpriteBatch batch,
        Point2 start,
        Point2 end,
        float thickness,
        Bgra32 colour)
    {
        float dx = end.X - start.X;
        float dy = end.Y - start.Y;
        float length = MathF.Sqrt((dx * dx) + (dy * dy));
        // A near-zero length would divide by zero when normalising, so such segments are dropped.
        if (length <= 0.001f)
            return;

        // The unit normal is scaled to half the thickness, and the quad is offset both ways from
        // the line. A segment from (0,0) to (10,0) with thickness 2 covers y -1 to 1.
        float normalX = -dy / length * (thickness * 0.5f);
        float normalY = dx / length * (thickness * 0.5f);
        batch.DrawQuad(
            TextureHandle.None,
            new Vertex2D(start.X + normalX, start.Y + normalY, 0, 0, colour),
            new Vertex2D(end.X + normalX, end.Y + normalY, 1, 0, colour),
            new Vertex2D(end.X - normalX, end.Y - normalY, 1, 1, colour),
            new Vertex2D(start.X - normalX, start.Y - normalY, 0, 1, colour));
    }

    /// <summary>Binocular minimum-range read-out overlay.</summary>
    private const float BinocularRangeX = 0.3781250f;
    private const float BinocularRangeY = 0.55f;

    /// <summary>
    /// Binocular minimum-range read-out: a single line of the font at the fixed
    /// normalised position, in the neutral colour, alpha-blended, with no caption
    /// prefix. Drawn beneath the binocular frame. Shows the nearest-target
    /// distance rounded to whole metres, or the 1000+ ceiling with no valid target.
    /// </summary>
    private void DrawNativeBinocularRange(
        SpriteBatch batch,
        int screenWidth,
        int screenHeight,
        float? rangeMetres)
    {
        // No font or a zero-sized screen means the read-out is skipped.
        if (screenWidth <= 0 || screenHeight <= 0 || _font() is not { } font)
            return;

        float scale = UiScale.For(screenWidth, screenHeight);
        // Null, NaN, infinite, zero or negative ranges show the ceiling. Otherwise the range is
        // rounded to even with the invariant culture. The ceiling test comes before rounding, so
        // 999.6 reads "DISTANCE: 1000M", not the 1000+ form.
        string text = rangeMetres is float range && float.IsFinite(range) && range > 0f
            ? FormatBinocularRange(range)
            : "DISTANCE: 1000+M";
        // The Y passed is 55% of the screen height raised by one scaled line height; X is a fixed
        // fraction of the width.
        font.Draw(
            batch,
            text,
            screenWidth * BinocularRangeX,
            screenHeight * BinocularRangeY - (font.LineHeight * scale),
            BitmapTextRenderer.NeutralColor,
            scale,
            scale,
            BlendMode.AlphaBlend);
    }

    /// <summary>
    /// Binocular range read-out literal: "DISTANCE: {n}M", where n is the distance
    /// rounded to whole metres, or the open-ended 1000+ ceiling at 1000m and beyond.
    /// </summary>
    internal static string FormatBinocularRange(float distanceMetres) => distanceMetres >= 1000f
        ? "DISTANCE: 1000+M"
        : string.Create(
            CultureInfo.InvariantCulture,
            $"DISTANCE: {MathF.Round(MathF.Max(0f, distanceMetres)):0}M");

    /// <summary>
    /// Formats the caption for the nearest binocular target, or the
    /// <c>1000+M</c> ceiling when there is none.
    /// </summary>
    internal static string BinocularRangeText(EnemyOverlayBox? nearest) =>
        nearest is { } target ? FormatBinocularRange(target.DistanceMetres) : "DISTANCE: 1000+M";
}
