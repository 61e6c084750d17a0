/*
 * Computes a per-texel ambient occlusion map, with 1 meaning fully open, from an elevation grid
 * that wraps at its edges. DeriveOcclusion builds a table of rounded offsets along evenly spaced
 * directions and pads the field with a wrapped border as wide as the longest offset. For each row
 * and direction, RaiseRun then keeps the steepest scaled rise seen along that direction.
 * AccumulateOpenness adds the cosine of that horizon for each direction, and CloseOcclusion
 * averages the sum and applies the strength.
 */
using System;
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FentaTec.Core.Graphics;

/// <summary>
/// Horizon-based ambient occlusion over a wrapped elevation field.
/// </summary>
/// <remarks>
/// For every texel and direction the steepest rise towards the sampled neighbours is the horizon;
/// openness is its cosine, averaged over the directions.
/// </remarks>
internal static class OcclusionDerivation
{
    internal static float[] DeriveOcclusion(float[] elevation, int width, int height, MaterialMapGenerator.Options options)
    {
        int pixels = width * height;
        float[] occlusion = new float[pixels];

        float strength = Math.Max(options.OcclusionStrength, 0f);
        // A zero or negative strength skips all sampling and reports every texel as fully open.
        if (strength <= 0f)
        {
            Array.Fill(occlusion, 1f);
            return occlusion;
        }

        // Directions are clamped to 1..32. The extent, the number of samples per direction, is a
        // sixteenth of the shorter side but at least 3: 256x128 gives 8, and 32x32 gives 3.
        int directions = Math.Clamp(options.OcclusionDirections, 1, 32);
        int extent = Math.Max(Math.Min(width, height) / 16, 3);
        int steps = directions * extent;

        // Kernel table: per direction, the extent steps as offsets into the padded field.
        int[] offsetX = new int[steps];
        int[] offsetY = new int[steps];
        float[] falloff = new float[steps];
        for (int direction = 0; direction < directions; direction++)
        {
            // Four directions give angles of 0, 90, 180 and 270 degrees, so direction 0 steps
            // through (1, 0), (2, 0) and onward.
            float angle = MathF.Tau * direction / directions;
            float dx = MathF.Cos(angle);
            float dy = MathF.Sin(angle);
            for (int step = 1; step <= extent; step++)
            {
                int slot = direction * extent + step - 1;
                // Rounding keeps each offset within step, and hence within extent, on both axes;
                // the padding below depends on that bound.
                offsetX[slot] = (int)MathF.Round(dx * step);
                offsetY[slot] = (int)MathF.Round(dy * step);
                // Dividing by the step turns a height difference into a slope over that distance,
                // scaled by 60. A rise of 0.1 one texel away scores 6, and three texels away it
                // scores 2.
                falloff[slot] = 60f / step;
            }
        }

        // Padding and wrapping make every step an in-range index, so whole rows run branch-free.
        int padWidth = width + 2 * extent;
        int paddedLength = padWidth * (height + 2 * extent);
        float[] padded = ArrayPool<float>.Shared.Rent(paddedLength);
        // The padded grid has extent extra rows and columns on each side, so texel (x, y) sits at
        // (x + extent, y + extent).
        PadWrapped(elevation, width, height, extent, padded.AsSpan(0, paddedLength));

        float[] rowScratch = ArrayPool<float>.Shared.Rent(2 * width);
        Span<float> highest = rowScratch.AsSpan(0, width);
        Span<float> open = rowScratch.AsSpan(width, width);
        // Each direction gets an equal share, so open times this share is the mean cosine.
        float occlusionShare = 1f / directions;

        ref float elevationRef = ref MemoryMarshal.GetArrayDataReference(elevation);
        ref float paddedRef = ref MemoryMarshal.GetArrayDataReference(padded);
        ref float highestRef = ref MemoryMarshal.GetReference(highest);
        for (int row = 0; row < height; row++)
        {
            int rowStart = row * width;
            open.Clear();
            for (int direction = 0; direction < directions; direction++)
            {
                // Clearing to 0 floors the horizon at level ground. Neighbours lower than the
                // texel never raise it, so each direction adds at most 1.
                highest.Clear();
                for (int step = 0; step < extent; step++)
                {
                    int slot = direction * extent + step;
                    // This is the padded index of column 0's neighbour for this step. Padded rows
                    // are contiguous, so the next width entries are the neighbours of columns 1
                    // onward, lined up with the elevation row.
                    int neighbourStart = (row + extent + offsetY[slot]) * padWidth + extent + offsetX[slot];
                    RaiseRun(
                        ref Unsafe.Add(ref paddedRef, neighbourStart),
                        ref Unsafe.Add(ref elevationRef, rowStart),
                        ref highestRef,
                        width,
                        falloff[slot]);
                }
                AccumulateOpenness(highest, open);
            }
            // A mean cosine of 0.8 at strength 2 gives 1 - 0.2 * 2 = 0.6. Strengths above 1 can
            // drive heavily shaded texels down to 0.
            CloseOcclusion(open, occlusionShare, strength, occlusion.AsSpan(rowStart, width));
        }

        ArrayPool<float>.Shared.Return(rowScratch);
        ArrayPool<float>.Shared.Return(padded);
        return occlusion;
    }

    // Copies the field into the middle of the padded buffer and wraps a border of rows and columns around it.
    private static void PadWrapped(float[] field, int width, int height, int border, Span<float> padded)
    {
        int paddedWidth = width + 2 * border;
        // Every padded row, border rows included, takes its source row by wrapping y - border, so
        // the rows above the top come from the bottom.
        for (int y = 0; y < height + 2 * border; y++)
        {
            ReadOnlySpan<float> source = field.AsSpan(ElevationFilters.Wrap(y - border, height) * width, width);
            Span<float> destination = padded.Slice(y * paddedWidth, paddedWidth);
            source.CopyTo(destination.Slice(border));

            for (int k = 0; k < border; k++)
            {
                // Column border - 1 takes the last source column, border - 2 the one before it,
                // and so on; the east side continues from column 0.
                destination[border - 1 - k] = source[ElevationFilters.Wrap(width - 1 - k, width)]; // west: .., width-1
                destination[border + width + k] = source[ElevationFilters.Wrap(k, width)];        // east: columns 0..
            }
        }
    }

    private static void CloseOcclusion(
        ReadOnlySpan<float> open,
        float share,
        float strength,
        Span<float> occlusion)
    {
        int x = 0;
        if (Vector<float>.IsSupported && Vector.IsHardwareAccelerated)
        {
            var one = Vector<float>.One;
            var zero = Vector<float>.Zero;
            var shareVector = new Vector<float>(share);
            var exposure = new Vector<float>(strength);
            for (; x <= occlusion.Length - Vector<float>.Count; x += Vector<float>.Count)
            {
                // This is the same formula as the scalar tail, with Min and Max in place of Clamp.
                var sky = one - (one - new Vector<float>(open.Slice(x)) * shareVector) * exposure;
                Vector.Min(Vector.Max(sky, zero), one).CopyTo(occlusion.Slice(x));
            }
        }

        for (; x < occlusion.Length; x++)
        {
            occlusion[x] = Math.Clamp(1f - (1f - open[x] * share) * strength, 0f, 1f);
        }
    }

    // Raises each column's horizon to the scaled rise towards its neighbour.
    private static void RaiseRun(ref float neighbours, ref float centres, ref float highest, int length, float falloff)
    {
        nuint i = 0;
        // The length check stops length - Count from going negative, which as an unsigned value
        // would let the vector loop run far past the row.
        if (Vector<float>.IsSupported && Vector.IsHardwareAccelerated && length >= Vector<float>.Count)
        {
            var scale = new Vector<float>(falloff);
            for (nuint last = (nuint)(length - Vector<float>.Count); i <= last; i += (nuint)Vector<float>.Count)
            {
                // A rise is the neighbour minus the centre, times the falloff. Only a larger value
                // replaces the stored horizon.
                var rise = (Vector.LoadUnsafe(in neighbours, i) - Vector.LoadUnsafe(in centres, i)) * scale;
                Vector.Max(Vector.LoadUnsafe(in highest, i), rise).StoreUnsafe(ref highest, i);
            }
        }

        for (; i < (nuint)length; i++)
        {
            ref float current = ref Unsafe.Add(ref highest, i);
            current = Math.Max(current, (Unsafe.Add(ref neighbours, i) - Unsafe.Add(ref centres, i)) * falloff);
        }
    }

    // Adds the cosine of each column's horizon angle to its openness.
    private static void AccumulateOpenness(ReadOnlySpan<float> highest, Span<float> open)
    {
        int x = 0;
        if (Vector<float>.IsSupported && Vector.IsHardwareAccelerated)
        {
            var one = Vector<float>.One;
            for (; x <= highest.Length - Vector<float>.Count; x += Vector<float>.Count)
            {
                var rise = new Vector<float>(highest.Slice(x));
                // 1 / sqrt(1 + r²) is the cosine of the angle whose tangent is r, so a flat
                // horizon adds 1 and a rise of 1 adds about 0.71.
                var cosine = one / Vector.SquareRoot(one + rise * rise);
                (new Vector<float>(open.Slice(x)) + cosine).CopyTo(open.Slice(x));
            }
        }

        for (; x < highest.Length; x++)
        {
            open[x] += 1f / MathF.Sqrt(1f + highest[x] * highest[x]);
        }
    }
}
