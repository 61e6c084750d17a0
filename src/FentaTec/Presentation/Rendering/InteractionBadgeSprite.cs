using System;
using FentaTec.Core.Graphics;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// A procedural ring-pill badge for interaction prompts: a charcoal pill with a
/// white rim, a soft dark shadow outside the rim and a faint light hair-line
/// inside it, all anti-aliased.
///
/// Drawn as four corner quads plus two edge strips stretched over the straight
/// run, so the rim's curvature is constant at every radius. The right corners
/// are the mirrored left ones.
/// </summary>
public sealed class InteractionBadgeSprite : IDisposable
{
    /// <summary>
    /// Scale from the badge's radius to the drawn corner quad, so the rim and
    /// its shadow spill just past the radius.
    /// </summary>
    public const float OuterScale = 1.09f;

    /// <summary>Each quadrant is a quarter circle of this radius.</summary>
    private const int Quadrant = 48;

    /// <summary>Extra texels written past each quadrant, continuing its edges, so filtering at the seams reads the same profile.</summary>
    private const int Guard = 8;

    /// <summary>
    /// Samples per axis, so each texel averages 64 points.
    /// </summary>
    private const int Samples = 8;

    /// <summary>
    /// Two quadrants of 48 plus an 8-texel guard each fill 56 columns of a 64-wide half, and 56
    /// rows of the 64-row height.
    /// </summary>
    internal const int AtlasWidth = 128;
    internal const int AtlasHeight = 64;

    // Geometry, in quadrant texels. From the outside in: a soft dark shadow
    // band, the white rim, then the charcoal fill with a faint lighter
    // hair-line just inside the rim.
    private const float RimOuter = 44f;
    /// <summary>
    /// The rim band lies between radius 39 and 44 of the 48-texel quadrant, and the shadow fills
    /// 44..48.
    /// </summary>
    private const float RimInner = 39f;
    private const float GlowOuter = 37.4f;
    private const float GlowInner = 35.8f;

    private readonly IGraphicsDevice _device;
    private readonly TextureHandle _texture;
    private bool _disposed;

    private InteractionBadgeSprite(IGraphicsDevice device, TextureHandle texture)
    {
        _device = device;
        _texture = texture;
    }

    public static InteractionBadgeSprite Create(IGraphicsDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);

        Bgra32[] pixels = BuildPixels();
        TextureHandle texture = device.CreateTexture(
            new TextureDescription(AtlasWidth, AtlasHeight),
            pixels);
        return new InteractionBadgeSprite(device, texture);
    }

    /// <summary>The two quadrants, side by side, in straight (un-premultiplied) alpha.</summary>
    internal static Bgra32[] BuildPixels()
    {
        Bgra32[] pixels = new Bgra32[AtlasWidth * AtlasHeight];

        // The upper quadrant takes the left half and the lower one the right; Corner and
        // InnerColumn depend on this placement.
        WriteQuadrant(pixels, originX: 0, upper: true);
        WriteQuadrant(pixels, originX: AtlasWidth / 2, upper: false);

        return pixels;
    }

    /// <summary>
    /// <paramref name="centreX"/>/<paramref name="centreY"/> is the middle of a
    /// <c>2 * halfWidth</c> × <c>2 * radius</c> rectangle. The four corners
    /// bend it; the edge strips fill between them. The drawn diameter is
    /// <c>2 * radius * <see cref="OuterScale"/></c>, so the rim's shadow spills
    /// past the line. When <c>halfWidth</c> is no larger than <c>radius</c> the
    /// edge strips vanish and the whole thing is four quarter circles.
    /// </summary>
    public void Draw(
        in WorldCanvas canvas,
        SpriteBatch batch,
        float centreX,
        float centreY,
        float halfWidth,
        float radius,
        Bgra32 colour)
    {
        ArgumentNullException.ThrowIfNull(batch);

        if (radius <= 0f)
        {
            return;
        }

        float outer   = radius * OuterScale;
        // A negative halfWidth - radius clamps to 0, which gives a circle of diameter 2 * radius *
        // OuterScale.
        float straight = MathF.Max(0f, halfWidth - radius);

        // Top-left, and its horizontal mirror for top-right.
        canvas.Draw(batch, _texture,
            centreX - straight - outer, centreY - outer, outer, outer,
            Corner(upper: true, mirrored: false), colour, BlendMode.AlphaBlend);
        // Both right corners start at centreX + straight and flip their source rectangle instead
        // of using separate texels.
        canvas.Draw(batch, _texture,
            centreX + straight,        centreY - outer, outer, outer,
            Corner(upper: true, mirrored: true),  colour, BlendMode.AlphaBlend);

        // Bottom-left, and its horizontal mirror for bottom-right.
        canvas.Draw(batch, _texture,
            centreX - straight - outer, centreY,         outer, outer,
            Corner(upper: false, mirrored: false), colour, BlendMode.AlphaBlend);
        canvas.Draw(batch, _texture,
            centreX + straight,        centreY,         outer, outer,
            Corner(upper: false, mirrored: true),  colour, BlendMode.AlphaBlend);

        // With no straight run, the four corners already meet at the centre.
        if (straight <= 0f)
        {
            return;
        }

        // Top and bottom straight runs, stretched between the corners. Each
        // strip stretches a single texel column from the quadrant's inner edge,
        // so the rim's cross-section runs unchanged along the straight run.

        // Top row
        canvas.Draw(batch, _texture,
            centreX - straight, centreY - outer, straight * 2f, outer,
            InnerColumn(upper: true), colour, BlendMode.AlphaBlend);
        // Bottom row
        canvas.Draw(batch, _texture,
            centreX - straight, centreY,         straight * 2f, outer,
            InnerColumn(upper: false), colour, BlendMode.AlphaBlend);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Disposing twice is a no-op; the texture is destroyed only once.
        _device.DestroyTexture(_texture);
    }

    /// <summary>
    /// The source rectangle of one corner quadrant: the corner at
    /// <paramref name="upper"/>, optionally mirrored horizontally.
    /// </summary>
    private static RectF Corner(bool upper, bool mirrored)
    {
        // Normalised U origin of the quadrant: 0 for the upper one and 0.5 for the lower one.
        float originX = (upper ? 0 : AtlasWidth / 2) / (float)AtlasWidth;
        // The guard texels past the quadrant stay outside the sampled
        // rectangle; they only feed the filter at its edges.
        float extent = Quadrant / (float)AtlasWidth;

        // A mirrored rectangle starts at the quadrant's inner edge and has a negative width, so
        // sampling runs right to left.
        return new RectF(
            mirrored ? originX + extent : originX,
            0,
            mirrored ? -extent : extent,
            Quadrant / (float)AtlasHeight);
    }

    /// <summary>
    /// The straight run's texels: a zero-width column half a texel inside the
    /// quadrant's inner edge, where the rim's profile is straight, so the strip
    /// repeats that one cross-section along its whole length.
    /// </summary>
    private static RectF InnerColumn(bool upper)
    {
        float originX = (upper ? 0 : AtlasWidth / 2) / (float)AtlasWidth;
        float texel = 1f / AtlasWidth;

        // Zero width and half a texel inside the edge, so every strip column samples the same
        // texel column, 47, in the quadrant.
        return new RectF(originX + Quadrant / (float)AtlasWidth - texel * 0.5f, 0, 0, Quadrant / (float)AtlasHeight);
    }

    private static void WriteQuadrant(Bgra32[] pixels, int originX, bool upper)
    {
        // The loop also writes the guard texels, 56 in each axis, so the filter at the seam reads
        // the continued profile and not empty texels.
        int limit = Quadrant + Guard;

        for (int y = 0; y < limit; y++)
        {
            for (int x = 0; x < limit; x++)
            {
                // Each texel is the average of an 8x8 grid across itself.
                // At this width the glow and the hair-line are sub-pixel, and a
                // single centre sample aliases them into beads; the average is
                // the same mask a vector rasteriser would produce.
                float r = 0, g = 0, b = 0, alpha = 0;

                for (int sy = 0; sy < Samples; sy++)
                {
                    for (int sx = 0; sx < Samples; sx++)
                    {
                        float px = x + (sx + 0.5f) / Samples;
                        float py = y + (sy + 0.5f) / Samples;

                        (float tr, float tg, float tb, float ta) = SampleBadge(px, py, upper);
                        // Colour is summed weighted by alpha so that transparent samples do not
                        // darken the average toward black.
                        r     += tr * ta;
                        g     += tg * ta;
                        b     += tb * ta;
                        alpha += ta;
                    }
                }

                // Alpha becomes coverage: 32 of 64 opaque samples give 0.5.
                alpha /= Samples * Samples;

                // Colour is stored un-premultiplied: average the colour only
                // where there is some, and recover it from the alpha-weighted sum.
                if (alpha <= 0.0001f)
                {
                    pixels[(y * AtlasWidth) + originX + x] = default;
                    continue;
                }

                // Dividing by the count and the mean alpha is the same as dividing by the summed
                // alpha, which recovers straight colour.
                r /= Samples * Samples * alpha;
                g /= Samples * Samples * alpha;
                b /= Samples * Samples * alpha;

                pixels[(y * AtlasWidth) + originX + x] = Bgra32.FromRgba(
                    (byte)Math.Clamp(r * 255f, 0f, 255f),
                    (byte)Math.Clamp(g * 255f, 0f, 255f),
                    (byte)Math.Clamp(b * 255f, 0f, 255f),
                    (byte)Math.Clamp(alpha * 255f, 0f, 255f));
            }
        }
    }

    /// <summary>
    /// One point of the pill, in quadrant texels measured from the quadrant's
    /// top-left corner, y-down. Returns straight RGBA.
    /// </summary>
    private static (float R, float G, float B, float A) SampleBadge(float x, float y, bool upper)
    {
        // Distance from the corner's circle centre, which sits on the
        // quadrant's inner edge. Past the centre each axis clamps to zero, so
        // the guard texels continue the straight edges.
        float under = MathF.Max(0f, Quadrant - x);
        // Upper corners measure distance up from the bottom edge, where the centre sits, and lower
        // corners measure down from the top edge.
        float out_  = MathF.Max(0f, upper ? Quadrant - y : y);
        float radius = MathF.Sqrt(under * under + out_ * out_);

        // Beyond the quadrant radius the texel is fully transparent; this is the pill's outer
        // boundary.
        if (radius > Quadrant)
        {
            return (0, 0, 0, 0);
        }

        // The highlight: strongest along the top edge, fading towards the
        // sides. The lower corners get none.
        float u = radius > 0.001f && upper ? MathF.Max(0f, out_ / radius) : 0f;
        // u is the sine of the angle above the centre, so the highlight is 1 straight up and 0 at
        // the sides.
        float highlight = MathF.Pow(u, 1.6f);

        // Outside the rim: a soft dark shadow.
        if (radius > RimOuter)
        {
            return (0, 0, 0, 116f / 255f);
        }

        // The white rim, a touch brighter under the highlight.
        if (radius > RimInner)
        {
            float w = (245f + 10f * highlight) / 255.0f;
            return (w, MathF.Min(1f, w + 0.012f), MathF.Min(1f, w + 0.02f),
                    (236f + 19f * highlight) / 255f);
        }

        // Inside the rim: the solid charcoal fill.
        float r = 13f / 255f, g = 16f / 255f, b = 21f / 255f, a = 1f;

        // A faint hair-line just inside the rim, lit by the highlight.
        if (radius > GlowInner && radius < GlowOuter)
        {
            // Blends the fill up to 96/255 of the way to white only at full highlight.
            float t = 96f / 255f * highlight;
            r = r * (1f - t) + t;
            g = g * (1f - t) + t;
            b = b * (1f - t) + t;
        }

        return (r, g, b, a);
    }
}
