using System;
using FentaTec.Core.Graphics;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Procedurally generated impact textures, so the effect ships with no image
/// asset: a spark flash (a point light's core), a dust wisp (the puff a miss
/// kicks up), and a glass shard (a window splinter, far softer than a spark).
/// </summary>
internal static class ImpactTextures
{
    private const int TextureSize = 64;

    /// <summary>A white spark, stored premultiplied, with a bright core that falls off towards its rim.</summary>
    internal static TextureHandle CreateSpark(IGraphicsDevice device)
        => BuildTexture(device, static (dx, dy, distance) =>
        {
            // Distance is 0 at the centre and reaches 1 at the inscribed circle, so the clamp
            // zeroes the square's corners. The exponent 1.4 followed by the root gives fade^0.7,
            // which holds the core brighter than a linear ramp. At half radius that is 0.5^0.7,
            // about 0.62, or alpha 157.
            float shape = MathF.Sqrt(MathF.Pow(Math.Clamp(1f - distance, 0f, 1f), 1.4f));
            byte a = (byte)(shape * 255f);
            // All four channels carry the same value, so the colour is already premultiplied by
            // its alpha.
            return new Bgra32(a, a, a, a);
        });

    /// <summary>
    /// A dust wisp: brightest at its centre and fraying into a grain towards its
    /// rim, with the slightly granular falloff that reads as kicked-up material
    /// rather than a clean halo. White, so the quad's tint drives the hue.
    /// </summary>
    internal static TextureHandle CreateDust(IGraphicsDevice device)
        => BuildTexture(device, static (dx, dy, distance) =>
        {
            float fade = Math.Clamp(1f - distance, 0f, 1f);
            // Squared, so the wisp holds its lit mass through the middle and
            // only thins out at the rim.
            float falloff = fade * fade;
            // A cheap hash breaks up the edge, so it reads as grains of
            // material rather than a clean blur. Only a blend weight, never
            // rendered colour, so the approximate trigonometry is safe.
            float grain = 0.75f + 0.25f * MathF.Sin(dx * 12.9898f + dy * 78.233f)
                                      * MathF.Sin(dx * 39.4227f - dy * 27.1717f);
            // With grain in 0.5..1 the product never exceeds 1, and the clamp also catches a
            // negative falloff product.
            byte a = (byte)(Math.Clamp(falloff * grain, 0f, 1f) * 255f);
            // Colour stays full white with only alpha varying, so this texel is straight alpha,
            // unlike the spark.
            return new Bgra32((byte)255, (byte)255, (byte)255, a);
        });

    /// <summary>A glass shard: an irregular wedge, brightest along one slanting edge.</summary>
    internal static TextureHandle CreateGlass(IGraphicsDevice device)
        => BuildTexture(device, static (dx, dy, _) =>
        {
            // u runs left→right, v runs top→bottom, 0..1 across the sprite.
            float u = (dx + 1f) * 0.5f;
            float v = (dy + 1f) * 0.5f;

            // Each scanline spans a different slice of the width, so the two
            // slanting edges cross and a thin splinter emerges towards the tip.
            float xMin = 0.08f + 0.84f * v;
            // At v = 0.5 both bounds meet at u = 0.5, so rows below the middle have xMin above
            // xMax and come out fully transparent.
            float xMax = 0.92f - 0.84f * v;
            // The factor 80 makes the edge ramp about 1/80 of the width, roughly one texel at 64
            // texels, which anti-aliases the wedge's sides.
            float inside = Math.Clamp(MathF.Min(u - xMin, xMax - u) * 80f, 0f, 1f);

            // Thicker towards the base, tapering to nothing at the tip.
            inside *= Math.Clamp(1f - v * 0.35f, 0f, 1f);

            // Peaks at 220, not 255, so a shard never reaches full opacity.
            byte a = (byte)(inside * 220f);
            return new Bgra32((byte)255, (byte)255, (byte)255, a);
        });

    /// <summary>A radial alpha texture over the quad: the function sees signed direction (dx,dy) in [-1,1] and normalised radius (0 centre, 1 rim).</summary>
    private static TextureHandle BuildTexture(IGraphicsDevice device, Func<float, float, float, Bgra32> texel)
    {
        Bgra32[] pixels = new Bgra32[TextureSize * TextureSize];
        // For 64 texels the centre is 31.5, so dx and dy span exactly -1..1 from the first texel
        // to the last.
        float centre = (TextureSize - 1) / 2f;
        for (int y = 0; y < TextureSize; y++)
        {
            for (int x = 0; x < TextureSize; x++)
            {
                float dx = (x - centre) / centre;
                float dy = (y - centre) / centre;
                // Corner texels reach a radius of about 1.41; each texel function has to handle
                // values above 1.
                float radius = MathF.Sqrt(dx * dx + dy * dy);

                // Row-major with y down, the layout CreateTexture receives.
                pixels[(y * TextureSize) + x] = texel(dx, dy, radius);
            }
        }

        return device.CreateTexture(new TextureDescription(TextureSize, TextureSize), pixels);
    }
}
