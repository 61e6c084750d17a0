/*
 * Builds the X and Y components of a normal map from an elevation grid that wraps at its edges.
 * DeriveNormal blurs the elevation, then for each row runs ScharrRow on both the raw and the
 * blurred field. It hands the four gradient rows to BlendNormalRow, which mixes them and
 * normalises against Z = 1. One pooled scratch array is split into width-sized slices: 0 to 5 hold
 * ScharrRow's shifted neighbours, 6 and 7 the fine gradient, and 8 and 9 the coarse one.
 */
using System;
using System.Buffers;
using System.Numerics;

namespace FentaTec.Core.Graphics;

/// <summary>Derives the X and Y normal components from the elevation and a blurred copy of it.</summary>
internal static class NormalDerivation
{
    /// <summary>
    /// Scale applied to the elevation gradient before normalisation.
    /// </summary>
    internal const float Relief = 20f;

    /// <summary>
    /// Returns new arrays of width * height values. The elevation must hold at least that many,
    /// laid out row by row.
    /// </summary>
    internal static (float[] X, float[] Y) DeriveNormal(float[] elevation, int width, int height, MaterialMapGenerator.Options options)
    {
        int pixels = width * height;
        float[] normalX = new float[pixels];
        float[] normalY = new float[pixels];

        // A blurred copy for the coarse gradient.
        float[] curve = ArrayPool<float>.Shared.Rent(pixels);
        // A rented array can be longer than requested, so only its first pixels entries are filled
        // and read.
        ElevationFilters.Blur(elevation, width, height, 2, 3, curve.AsSpan(0, pixels));

        // DetailBalance splits the weight between the raw (fine) and blurred (coarse) gradients:
        // 0.25 gives fine 0.25 and coarse 0.75.
        float fine = Math.Clamp(options.DetailBalance, 0f, 1f);
        float coarse = 1f - fine;
        float strength = Math.Max(options.NormalStrength, 0f);
        // The weights are negated, so the normal leans towards lower ground. Zero strength zeroes
        // both weights and makes every normal flat (X = Y = 0).
        float fineWeight = -fine * strength * Relief;
        float coarseWeight = -coarse * strength * Relief;
        // ScharrRow writes its shifted rows into the first six slices, which therefore must not
        // overlap the gradient outputs in slices six to nine.
        float[] scratch = ArrayPool<float>.Shared.Rent(10 * width);

        for (int y = 0; y < height; y++)
        {
            ScharrRow(elevation, width, height, y, scratch, scratch.AsSpan(6 * width, width), scratch.AsSpan(7 * width, width));
            ScharrRow(curve, width, height, y, scratch, scratch.AsSpan(8 * width, width), scratch.AsSpan(9 * width, width));
            BlendNormalRow(
                scratch.AsSpan(6 * width, width),
                scratch.AsSpan(7 * width, width),
                scratch.AsSpan(8 * width, width),
                scratch.AsSpan(9 * width, width),
                fineWeight,
                coarseWeight,
                normalX.AsSpan(y * width, width),
                normalY.AsSpan(y * width, width));
        }

        // The pooled buffers go back only after the loop, because every row reads both of them.
        ArrayPool<float>.Shared.Return(scratch);
        ArrayPool<float>.Shared.Return(curve);

        return (normalX, normalY);
    }

    // Scharr gradient of one row, with the rows above and below wrapped; the tail runs the scalar loop.
    private static void ScharrRow(
        ReadOnlySpan<float> field, int width, int height, int row,
        Span<float> scratch, Span<float> dx, Span<float> dy)
    {
        // Wrapping the row index makes the bottom row the upper neighbour of the top row, and the
        // top row the lower neighbour of the bottom row.
        ReadOnlySpan<float> above = field.Slice(ElevationFilters.Wrap(row - 1, height) * width, width);
        ReadOnlySpan<float> on = field.Slice(row * width, width);
        ReadOnlySpan<float> below = field.Slice(ElevationFilters.Wrap(row + 1, height) * width, width);

        Span<float> dl = scratch.Slice(0 * width, width);
        Span<float> dr = scratch.Slice(1 * width, width);
        Span<float> ol = scratch.Slice(2 * width, width);
        Span<float> or = scratch.Slice(3 * width, width);
        Span<float> bl = scratch.Slice(4 * width, width);
        Span<float> br = scratch.Slice(5 * width, width);
        // Each of the above, on and below rows is copied shifted by -1 and +1, which supplies the
        // diagonal and side neighbours for the kernel as plain aligned spans.
        ElevationFilters.ShiftRow(above, -1, dl);
        ElevationFilters.ShiftRow(above, +1, dr);
        ElevationFilters.ShiftRow(on, -1, ol);
        ElevationFilters.ShiftRow(on, +1, or);
        ElevationFilters.ShiftRow(below, -1, bl);
        ElevationFilters.ShiftRow(below, +1, br);

        int x = 0;
        // The vector loop covers only whole Vector<float> blocks. If width is smaller than one
        // block, the loop never runs and the scalar loop does all the work.
        if (Vector<float>.IsSupported && Vector.IsHardwareAccelerated)
        {
            var k3 = new Vector<float>(3f / 32f);
            var k10 = new Vector<float>(10f / 32f);
            for (; x <= width - Vector<float>.Count; x += Vector<float>.Count)
            {
                var vdl = new Vector<float>(dl.Slice(x));
                var vdr = new Vector<float>(dr.Slice(x));
                var vol = new Vector<float>(ol.Slice(x));
                var vor = new Vector<float>(or.Slice(x));
                var vbl = new Vector<float>(bl.Slice(x));
                var vbr = new Vector<float>(br.Slice(x));

                (k3 * (vdr - vdl + (vbr - vbl)) + k10 * (vor - vol)).CopyTo(dx.Slice(x));
                var va = new Vector<float>(above.Slice(x));
                var vb = new Vector<float>(below.Slice(x));
                (k3 * (vdl + vdr - (vbl + vbr)) + k10 * (va - vb)).CopyTo(dy.Slice(x));
            }
        }

        for (; x < width; x++)
        {
            // Dividing by 32 turns the kernel into a per-column slope. For a ramp rising 1 per
            // column, or - ol = dr - dl = br - bl = 2, so dx = (3 * 4 + 10 * 2) / 32 = 1. dy is
            // positive when the row above is higher.
            dx[x] = (3f * (dr[x] - dl[x] + (br[x] - bl[x])) + 10f * (or[x] - ol[x])) / 32f;
            dy[x] = (3f * (dl[x] + dr[x] - (bl[x] + br[x])) + 10f * (above[x] - below[x])) / 32f;
        }
    }

    // A weighted sum, not a lerp, normalised against a unit Z.
    private static void BlendNormalRow(
        ReadOnlySpan<float> fineX, ReadOnlySpan<float> fineY,
        ReadOnlySpan<float> coarseX, ReadOnlySpan<float> coarseY,
        float fineWeight, float coarseWeight, Span<float> x, Span<float> y)
    {
        int i = 0;
        if (Vector<float>.IsSupported && Vector.IsHardwareAccelerated)
        {
            var fw = new Vector<float>(fineWeight);
            var cw = new Vector<float>(coarseWeight);
            var one = Vector<float>.One;
            for (; i <= x.Length - Vector<float>.Count; i += Vector<float>.Count)
            {
                var sx = new Vector<float>(fineX.Slice(i)) * fw + new Vector<float>(coarseX.Slice(i)) * cw;
                var sy = new Vector<float>(fineY.Slice(i)) * fw + new Vector<float>(coarseY.Slice(i)) * cw;
                // Normalises (sx, sy, 1) and keeps only X and Y. With strength 1 and balance 1, a
                // fine slope of 0.05 gives sx = -1, so X = -1/√2 ≈ -0.71.
                var inverseLength = one / Vector.SquareRoot(sx * sx + sy * sy + one);
                (sx * inverseLength).CopyTo(x.Slice(i));
                (sy * inverseLength).CopyTo(y.Slice(i));
            }
        }

        for (; i < x.Length; i++)
        {
            float dx = fineX[i] * fineWeight + coarseX[i] * coarseWeight;
            float dy = fineY[i] * fineWeight + coarseY[i] * coarseWeight;
            float invLength = 1f / MathF.Sqrt(dx * dx + dy * dy + 1f);
            x[i] = dx * invLength;
            y[i] = dy * invLength;
        }
    }
}
