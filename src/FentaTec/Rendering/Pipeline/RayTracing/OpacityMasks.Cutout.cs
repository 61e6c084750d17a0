using FentaTec.Core.Graphics;

namespace FentaTec.Rendering.Pipeline.RayTracing;

internal sealed partial class OpacityMasks
{
    /// <summary>The alpha below which the alpha test cuts a texel away.</summary>
    private const byte CutoutAlpha = 128;

    /// <summary>
    /// Whether a texture's alpha cuts holes: more than <see cref="CutoutTexelFraction"/> of its
    /// texels fall below the alpha test.
    /// </summary>
    public static bool IsCutout(ReadOnlySpan<Bgra32> pixels, int width, int height)
    {
        var texels = width * height;
        if (width <= 0 || height <= 0 || pixels.Length < texels)
            return false;

        var cut = 0;
        foreach (var pixel in pixels[..texels])
            if (pixel.A < CutoutAlpha)
                cut++;
        return cut > texels * CutoutTexelFraction;
    }

    /// <summary>
    /// The texture's alpha resampled to <see cref="Resolution"/> square, one byte a texel, each
    /// mask texel taking the source texel under its centre.
    /// </summary>
    private static byte[] Reduce(ReadOnlySpan<Bgra32> pixels, int width, int height)
    {
        var mask = new byte[Resolution * Resolution];
        for (var y = 0; y < Resolution; y++)
        {
            var sourceY = Math.Min(height - 1, (int)((2L * y + 1) * height / (2L * Resolution)));
            for (var x = 0; x < Resolution; x++)
            {
                var sourceX = Math.Min(width - 1, (int)((2L * x + 1) * width / (2L * Resolution)));
                mask[y * Resolution + x] = pixels[sourceY * width + sourceX].A;
            }
        }

        return mask;
    }
}
