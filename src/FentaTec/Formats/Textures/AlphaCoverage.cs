using System;
using FentaTec.Core.Graphics;

namespace FentaTec.Formats.Textures;

/// <summary>
/// Keeps a mipped texture's cutout coverage from thinning with distance, and widens a
/// cutout's soft alpha band up to the cutoff.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Preserve"/> rescales each mip level's alpha so the share of texels passing the
/// cutoff follows level 0's share, fading linearly to nothing as a level shrinks from
/// <see cref="CoverageFullTexels"/> texels down to <see cref="CoverageGoneTexels"/>. The
/// scale is found by bisection.
/// </para>
/// <para>
/// <see cref="WidenCutout"/> lifts the alpha of partially transparent texels that fall
/// below the cutoff up to the cutoff, leaving transparent texels and those the test already
/// passes untouched.
/// </para>
/// Colour is left as it is on every level.
/// </remarks>
public static class AlphaCoverage
{
    /// <summary>
    /// Fourteen halvings of the 0..16 range narrow the scale to about 0.001.
    /// </summary>
    private const int SearchSteps = 14;
    /// <summary>
    /// A scale of 16 lifts alpha 16 to 255, so faint texels can still reach most cutoffs.
    /// </summary>
    private const float MaxScale = 16f;
    // A level of this many texels or more keeps level 0's full coverage.
    private const int CoverageFullTexels = 64;
    // A level of this many texels keeps no coverage target.
    private const int CoverageGoneTexels = 1;
    // Alpha at or below this counts as transparent.
    private const byte CutoutLowAlpha = 8;
    // Alpha at or above this counts as opaque.
    private const byte CutoutHighAlpha = 248;
    // At most this share of partial-alpha texels for a texture to count as a cutout.
    private const float MaxPartialFractionForCutout = 0.25f;

    /// <summary>
    /// Rescales every mip level's alpha so its cutoff coverage follows the level-0 coverage.
    /// </summary>
    /// <remarks>
    /// Applies only when level 0 has both texels that pass the cutoff and texels that fail
    /// it. Levels whose scale lands on 1 within tolerance are skipped, and the return says
    /// whether anything changed.
    /// </remarks>
    public static bool Preserve(Span<Bgra32> pixels, int width, int height, int mipLevels, float cutoff)
    {
        if (mipLevels < 2 || width <= 0 || height <= 0)
            return false;
        // The clamp keeps the threshold at least 1, so a cutoff of 0 cannot make every texel pass.
        var threshold = (byte)Math.Clamp((int)MathF.Round(cutoff * 255f), 1, 255);
        int level0Count = width * height;
        // A buffer too short for level 0 is left alone rather than read out of range.
        if (level0Count > pixels.Length)
            return false;

        int level0Passing = CountPassing(pixels[..level0Count], threshold);
        // Nothing to hold when every texel passes or none does.
        if (level0Passing == 0 || level0Passing == level0Count)
            return false;
        float target = (float)level0Passing / level0Count;

        int offset = level0Count;
        bool anyScaled = false;
        for (int level = 1; level < mipLevels; level++)
        {
            int levelWidth = Math.Max(1, width >> level);
            int levelHeight = Math.Max(1, height >> level);
            int levelCount = levelWidth * levelHeight;
            // A short buffer ends the walk at the last whole level, and the levels before it are
            // kept.
            if (offset + levelCount > pixels.Length)
                break;

            var data = pixels.Slice(offset, levelCount);
            offset += levelCount;
            // This fades the target linearly: 64 texels or more keep all of it, 1 texel keeps
            // none, and 16 texels keep (16-1)/63, about 0.24.
            float texels = (levelCount - CoverageGoneTexels) / (float)(CoverageFullTexels - CoverageGoneTexels);
            float clamped = Math.Clamp(texels, 0f, 1f);
            float levelTarget = target * clamped;
            float scale = FindScale(data, threshold, levelTarget);
            // Scales within 0.0001 of 1 are skipped, so levels that already match are not rounded
            // again.
            if (scale > 1f + 0.0001f || scale < 1f - 0.0001f)
            {
                ApplyScale(data, scale);
                anyScaled = true;
            }
        }
        return anyScaled;
    }

    /// <summary>
    /// Widens a cutout's soft band to the cutoff, leaving the tested pixels alone.
    /// </summary>
    /// <remarks>
    /// Returns whether anything changed, like <see cref="Preserve"/>. No-op when no pixel is
    /// transparent, or when more than a quarter of the pixels carry partial alpha.
    /// </remarks>
    public static bool WidenCutout(Span<Bgra32> pixels, float cutoff)
    {
        if (pixels.Length == 0)
            return false;
        var threshold = (byte)Math.Clamp((int)MathF.Round(cutoff * 255f), 1, 255);
        int transparent = 0, opaque = 0, partial = 0;
        foreach (var pixel in pixels)
        {
            if (pixel.A <= CutoutLowAlpha)
                transparent++;
            else if (pixel.A >= CutoutHighAlpha)
                opaque++;
            else
                partial++;
        }
        if (transparent == 0)
            return false;
        // For example, 100 pixels allow at most 25 partial ones.
        if (partial > pixels.Length * MaxPartialFractionForCutout)
            return false;

        bool anyChanged = false;
        for (int index = 0; index < pixels.Length; index++)
        {
            var pixel = pixels[index];
            // Texels that are transparent or already passing are left alone, so only the soft band
            // moves.
            if (pixel.A <= CutoutLowAlpha || pixel.A >= threshold)
                continue;
            // RGB stays as it is; only alpha is lifted.
            pixels[index] = new Bgra32(pixel.B, pixel.G, pixel.R, threshold);
            anyChanged = true;
        }
        return anyChanged;
    }

    /// <summary>
    /// Whether level-0 alpha reads as a cutout: some pixels are transparent, and partial-alpha
    /// pixels stay a minority (see <see cref="WidenCutout"/>).
    /// </summary>
    public static bool IsCutout(ReadOnlySpan<Bgra32> pixels)
    {
        if (pixels.Length == 0)
            return false;

        int transparent = 0;
        int band = 0;
        foreach (var pixel in pixels)
        {
            if (pixel.A <= CutoutLowAlpha)
                transparent++;
            else if (pixel.A < CutoutHighAlpha)
                band++;
        }

        return transparent > 0 && band <= pixels.Length * MaxPartialFractionForCutout;
    }

    private static int CountPassing(ReadOnlySpan<Bgra32> data, byte threshold)
    {
        int count = 0;
        foreach (var pixel in data)
        {
            if (pixel.A >= threshold)
                count++;
        }
        return count;
    }

    private static float CoverageAt(ReadOnlySpan<Bgra32> data, byte threshold, float scale)
    {
        int passing = 0;
        foreach (var pixel in data)
        {
            // Scaled alpha is capped at 255, the same value ApplyScale clamps to.
            if (Math.Min(pixel.A * scale, 255f) >= threshold)
                passing++;
        }
        return (float)passing / data.Length;
    }

    /// <summary>
    /// The bisection assumes coverage never falls as the scale grows, and it returns the smallest
    /// scale that reaches the target. If the target cannot be reached, it drifts toward MaxScale.
    /// </summary>
    private static float FindScale(ReadOnlySpan<Bgra32> data, byte threshold, float target)
    {
        float low = 0f;
        float high = MaxScale;
        for (int step = 0; step < SearchSteps; step++)
        {
            float mid = 0.5f * (low + high);
            if (CoverageAt(data, threshold, mid) < target)
                low = mid;
            else
                high = mid;
        }
        return 0.5f * (low + high);
    }

    private static void ApplyScale(Span<Bgra32> data, float scale)
    {
        for (int index = 0; index < data.Length; index++)
        {
            var pixel = data[index];
            var alpha = (byte)Math.Clamp((int)MathF.Round(pixel.A * scale), 0, 255);
            data[index] = new Bgra32(pixel.B, pixel.G, pixel.R, alpha);
        }
    }
}
