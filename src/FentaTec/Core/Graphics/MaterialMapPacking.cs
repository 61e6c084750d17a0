/*
 * Converts float material maps into Bgra32 texels, one pixel per source index, and leaves any
 * extra destination pixels untouched. Computed channels go through Quantise, which maps 0..1 to
 * 0..255 and clamps anything outside that range. Signed normal components are first remapped from
 * -1..1 with x * 0.5 + 0.5. PackAuthoredDetail instead resamples existing 8-bit maps to a
 * requested size with Nearest, after RowsOf has checked their shapes.
 */
using System;

namespace FentaTec.Core.Graphics;

/// <summary>Turns generated or authored maps into BGRA32.</summary>
internal static class MaterialMapPacking
{
    /// <summary>
    /// Detail texture: B roughness (halved), G normal Y, R normal X, A occlusion.
    /// </summary>
    public static void PackDetail(MaterialMapGenerator.Maps maps, Span<Bgra32> destination)
    {
        // Width * Height is taken as the pixel count, so the NormalX, NormalY, Roughness and
        // Occlusion arrays must each hold at least that many values.
        ArgumentNullException.ThrowIfNull(maps);
        int pixels = maps.Width * maps.Height;
        if (destination.Length < pixels)
            throw new ArgumentException($"A {maps.Width}x{maps.Height} map needs {pixels} pixels, got {destination.Length}.", nameof(destination));

        for (int i = 0; i < pixels; i++)
        {
            // -1 gives 0, 0 gives 128 (127.5 rounds to even) and 1 gives 255.
            byte nx = Quantise(maps.NormalX[i] * 0.5f + 0.5f);
            byte ny = Quantise(maps.NormalY[i] * 0.5f + 0.5f);
            // Arguments are in blue, green, red, alpha order. Roughness is stored at half scale,
            // so a roughness of 1 becomes 128, while occlusion goes to alpha at full scale.
            destination[i] = new Bgra32(
                Quantise(maps.Roughness[i] * 0.5f),
                ny,
                nx,
                Quantise(maps.Occlusion[i]));
        }
    }

    /// <summary>
    /// glTF metallic-roughness: R occlusion, G roughness, B metallic.
    /// </summary>
    public static void PackOcclusionRoughnessMetallic(MaterialMapGenerator.Maps maps, Span<Bgra32> destination, float metallic = 0f)
    {
        ArgumentNullException.ThrowIfNull(maps);
        int pixels = maps.Width * maps.Height;
        if (destination.Length < pixels)
            throw new ArgumentException($"A {maps.Width}x{maps.Height} map needs {pixels} pixels, got {destination.Length}.", nameof(destination));

        // Metallic is one clamped value shared by every pixel, so it is quantised once outside the
        // loop; 1.5 becomes 255.
        byte metal = Quantise(Math.Clamp(metallic, 0f, 1f));
        for (int i = 0; i < pixels; i++)
        {
            byte occlusion = Quantise(maps.Occlusion[i]);
            // Roughness is halved here as well, which keeps it on the same scale as PackDetail's
            // blue channel.
            byte roughness = Quantise(maps.Roughness[i] * 0.5f);
            destination[i] = new Bgra32(metal, roughness, occlusion, 255);
        }
    }

    /// <summary>Greyscale in all three colour channels.</summary>
    public static void PackGreyscale(ReadOnlySpan<float> values, Span<Bgra32> destination)
    {
        // A span cannot be null, so only the length is checked; an empty input writes nothing.
        if (destination.Length < values.Length)
            throw new ArgumentException($"A {values.Length}-value map needs as many pixels, got {destination.Length}.", nameof(destination));

        for (int i = 0; i < values.Length; i++)
        {
            byte value = Quantise(values[i]);
            destination[i] = new Bgra32(value, value, value, 255);
        }
    }

    /// <summary>
    /// BGRA order, not RGBA.
    /// </summary>
    public static void PackNormal(MaterialMapGenerator.Maps maps, Span<Bgra32> destination)
    {
        ArgumentNullException.ThrowIfNull(maps);
        int pixels = maps.Width * maps.Height;
        if (destination.Length < pixels)
            throw new ArgumentException($"A {maps.Width}x{maps.Height} map needs {pixels} pixels, got {destination.Length}.", nameof(destination));

        for (int i = 0; i < pixels; i++)
        {
            float nx = maps.NormalX[i];
            float ny = maps.NormalY[i];
            // Z is rebuilt from x² + y² + z² = 1. The Max keeps the root real when X and Y
            // together exceed unit length, and Z is then 0. A flat normal (0, 0) packs as blue
            // 255, green 128, red 128.
            float nz = MathF.Sqrt(Math.Max(1f - nx * nx - ny * ny, 0f));
            destination[i] = new Bgra32(
                Quantise(nz * 0.5f + 0.5f),
                Quantise(ny * 0.5f + 0.5f),
                Quantise(nx * 0.5f + 0.5f),
                255);
        }
    }

    /// <summary>
    /// Two authored maps in their source colours, sampled nearest-neighbour onto the destination size.
    /// </summary>
    public static void PackAuthoredDetail(
        MaterialMapGenerator.SourceMap normal,
        MaterialMapGenerator.SourceMap metallicRoughness,
        float metallicFactor,
        float roughnessFactor,
        Span<Bgra32> destination,
        int width,
        int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // Rejects any size whose product would overflow int, so width * height below is exact.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(height, int.MaxValue / width);

        int pixels = width * height;
        if (destination.Length < pixels)
            throw new ArgumentException($"A {width}x{height} map needs {pixels} pixels, got {destination.Length}.", nameof(destination));

        ReadOnlySpan<Bgra32> normalPixels = normal.Pixels.Span;
        ReadOnlySpan<Bgra32> metalRoughPixels = metallicRoughness.Pixels.Span;
        // An empty source yields 0 rows and is never sampled, because of the IsEmpty checks in the
        // loop.
        int normalRows = RowsOf(normalPixels, normal.Width, nameof(normal));
        int metalRoughRows = RowsOf(metalRoughPixels, metallicRoughness.Width, nameof(metallicRoughness));

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Without a normal source, both components default to 128, the encoding of a flat
                // normal.
                byte normalX = (byte)128;
                byte normalY = (byte)128;
                if (!normalPixels.IsEmpty)
                {
                    Bgra32 texel = normalPixels[Nearest(x, y, width, height, normal.Width, normalRows)];

                    // Red passes through as normal X, and green is inverted, so 0 becomes 255.
                    normalX = texel.R;
                    normalY = (byte)(255 - texel.G); // green is flipped
                }

                // glTF multiplies the factor by the texture's G and B; it has no occlusion channel.
                float roughness = roughnessFactor;
                // With no metallic-roughness source, the factors alone fill every pixel and are
                // only clamped by Quantise.
                float metallic = metallicFactor;
                if (!metalRoughPixels.IsEmpty)
                {
                    Bgra32 texel = metalRoughPixels[Nearest(x, y, width, height, metallicRoughness.Width, metalRoughRows)];

                    roughness *= texel.G / 255f;
                    metallic *= texel.B / 255f;
                }

                // Unlike PackDetail, alpha here carries metallic rather than occlusion; roughness
                // is again halved into blue.
                destination[y * width + x] = new Bgra32(
                    Quantise(roughness * 0.5f),
                    normalY,
                    normalX,
                    Quantise(metallic));
            }
        }
    }

    private static int RowsOf(ReadOnlySpan<Bgra32> image, int width, string name)
    {
        // A non-empty image needs a positive width that divides its length: 12 pixels at width 4
        // give 3 rows, and at width 5 they throw.
        if (image.IsEmpty) return 0;
        if (width <= 0 || image.Length % width != 0)
            throw new ArgumentException($"{image.Length} pixels are not a whole number of rows {width} wide.", name);
        return image.Length / width;
    }

    // Nearest-neighbour sampling by fraction. Where the source is the same size this is the identity.
    private static int Nearest(int x, int y, int width, int height, int sourceWidth, int sourceHeight)
    {
        // Integer division floors the scaled coordinate. Upsampling a 256-wide source to 512 maps
        // x = 511 to 511 * 256 / 512 = 255, and downsampling 512 to 256 maps x = 3 to 6.
        int sourceX = x * sourceWidth / width;
        int sourceY = y * sourceHeight / height;
        return sourceY * sourceWidth + sourceX;
    }

    /// <summary>
    /// Rounds midpoints to even and then clamps, so -0.2 gives 0 and 1.3 gives 255.
    /// </summary>
    internal static byte Quantise(float value)
        => (byte)Math.Clamp((int)MathF.Round(value * 255f), 0, 255);
}
