using System.Buffers;
using System.Numerics;
using FentaTec.Core.Numerics;

namespace FentaTec.Core.Graphics;

/// <summary>
/// Filters over a height field stored row by row in binary32, wrapping at the edges
/// in both directions.
/// </summary>
/// <remarks>
/// Every lane-wise method uses <see cref="Vector{T}"/> where it is hardware
/// accelerated and finishes with a scalar tail.
/// </remarks>
internal static class ElevationFilters
{
    /// <summary>
    /// A separable box blur with wrapping edges, <paramref name="passes"/> times.
    /// </summary>
    /// <remarks>
    /// Each sweep keeps a running sum, so its cost is one addition and one subtraction
    /// per texel however wide the radius grows; the window sum is normalised by one
    /// multiply by a reciprocal computed once.
    /// </remarks>
    internal static void Blur(ReadOnlySpan<float> field, int width, int height, int radius, int passes, Span<float> destination)
    {
        // With no radius or no passes the field is copied unblurred; destination must still be at
        // least as long as field.
        if (radius <= 0 || passes <= 0)
        {
            field.CopyTo(destination);
            return;
        }

        // Rented arrays may be longer than asked for, so only slices of the exact length are used.
        var scratch = ArrayPool<float>.Shared.Rent(field.Length);
        var iota = ArrayPool<float>.Shared.Rent(width);

        var source = scratch.AsSpan(0, field.Length);
        var laneSums = iota.AsSpan(0, width);

        field.CopyTo(destination);

        // Each pass blurs destination into source by rows, then back into destination by columns,
        // so the result always ends in destination.
        for (var pass = 0; pass < passes; pass++)
        {
            BlurRows(destination, source, width, height, radius);
            BlurColumns(source, destination, laneSums, width, height, radius);
        }

        // The arrays go back to the pool only on normal exit; an exception inside a pass leaves
        // them unreturned.
        ArrayPool<float>.Shared.Return(iota);
        ArrayPool<float>.Shared.Return(scratch);
    }

    private static void BlurRows(ReadOnlySpan<float> source, Span<float> destination, int width, int height, int radius)
    {
        // For radius 2 the window is 5 cells, and every sum is scaled by 1/5.
        var window = 1.0f / (2 * radius + 1);

        for (var row = 0; row < height; row++)
        {
            var start = row * width;

            // Starting at -radius wrapped means the first window covers cells -radius to +radius
            // around index 0.
            var left = Wrap(-radius, width);
            float sum = 0;

            for (var i = 0; i <= 2 * radius; i++)
            {
                sum += source[start + left];
                if (++left == width)
                {
                    left = 0;
                }
            }

            // right trails left by exactly 2·radius + 1 cells, so each step drops the cell leaving
            // the window.
            var right = Wrap(-radius, width);
            for (var i = 0; i < width; i++)
            {
                // Each sum is written before the window moves, so cell i gets the window centred
                // on i.
                destination[start + i] = sum * window;

                // The running sum advances by the cell entering the window less the
                // one leaving it.
                sum += source[start + left] - source[start + right];

                if (++left == width)
                {
                    left = 0;
                }

                if (++right == width)
                {
                    right = 0;
                }
            }
        }
    }

    /// <summary>
    /// The transpose of <see cref="BlurRows"/>, keeping the running sums of a whole
    /// row of columns at once.
    /// </summary>
    /// <remarks>
    /// <paramref name="accumulator"/> is <paramref name="width"/>-wide scratch,
    /// supplied by the caller so the hot path does not allocate.
    /// </remarks>
    private static void BlurColumns(
        ReadOnlySpan<float> source, Span<float> destination, Span<float> accumulator, int width, int height, int radius)
    {
        var window = 1.0f / (2 * radius + 1);

        // The accumulator holds sums from the previous pass, so it must be cleared first.
        accumulator.Clear();

        var top = Wrap(-radius, height);
        for (var i = 0; i <= 2 * radius; i++)
        {
            AddRow(source.Slice(top * width, width), accumulator);
            if (++top == height)
            {
                top = 0;
            }
        }

        var bottom = Wrap(-radius, height);

        for (var i = 0; i < height; i++)
        {
            // A row is written from the sums before the window moves, as in BlurRows.
            ScaleInto(accumulator, window, destination.Slice(i * width, width));

            // The sums advance by the row entering the window, then lose the one
            // leaving it.
            AddRow(source.Slice(top * width, width), accumulator);
            SubtractRow(source.Slice(bottom * width, width), accumulator);

            if (++top == height)
            {
                top = 0;
            }

            if (++bottom == height)
            {
                bottom = 0;
            }
        }
    }

    /// <summary>
    /// Adds <paramref name="row"/> into <paramref name="accumulator"/>, lane by lane.
    /// </summary>
    /// <remarks>
    /// Vectorising moves no addition across lanes, so the result is independent of
    /// <see cref="Vector{T}"/>'s register width.
    /// </remarks>
    private static void AddRow(ReadOnlySpan<float> row, Span<float> accumulator)
    {
        var i = 0;

        if (Vector<float>.IsSupported && Vector.IsHardwareAccelerated)
        {
            // The bound keeps each full vector inside the span; the scalar loop takes the rest.
            for (; i <= row.Length - Vector<float>.Count; i += Vector<float>.Count)
            {
                (Vector.Create<float>(accumulator[i..]) + Vector.Create(row[i..]))
                    .CopyTo(accumulator[i..]);
            }
        }

        for (; i < row.Length; i++)
        {
            accumulator[i] += row[i];
        }
    }

    private static void SubtractRow(ReadOnlySpan<float> row, Span<float> accumulator)
    {
        var i = 0;

        if (Vector<float>.IsSupported && Vector.IsHardwareAccelerated)
        {
            for (; i <= row.Length - Vector<float>.Count; i += Vector<float>.Count)
            {
                (Vector.Create<float>(accumulator[i..]) - Vector.Create(row[i..]))
                    .CopyTo(accumulator[i..]);
            }
        }

        for (; i < row.Length; i++)
        {
            accumulator[i] -= row[i];
        }
    }

    /// <summary>
    /// One multiply per lane by <paramref name="scale"/>.
    /// </summary>
    private static void ScaleInto(ReadOnlySpan<float> accumulator, float scale, Span<float> destination)
    {
        var i = 0;

        if (Vector<float>.IsSupported && Vector.IsHardwareAccelerated)
        {
            var wide = new Vector<float>(scale);
            for (; i <= accumulator.Length - Vector<float>.Count; i += Vector<float>.Count)
            {
                (Vector.Create(accumulator[i..]) * wide).CopyTo(destination[i..]);
            }
        }

        for (; i < accumulator.Length; i++)
        {
            destination[i] = accumulator[i] * scale;
        }
    }

    /// <summary>
    /// One row shifted with wrapping: the first <paramref name="offset"/> elements
    /// move to the end of <paramref name="destination"/>, in order, as two copies and
    /// no arithmetic.
    /// </summary>
    internal static void ShiftRow(ReadOnlySpan<float> row, int offset, Span<float> destination)
    {
        var width = row.Length;
        // Wrap allows an offset that is negative or wider than the row: offset -1 on width 4
        // splits at 3.
        var split = Wrap(offset, width);
        var tail = width - split;

        // destination must be a different span from row, or the first copy overwrites cells the
        // second still needs.
        row.Slice(split).CopyTo(destination);
        row[..split].CopyTo(destination[tail..]);
    }

    /// <summary><paramref name="left"/> minus <paramref name="right"/>, lane by lane.</summary>
    internal static void SubtractInto(ReadOnlySpan<float> left, ReadOnlySpan<float> right, Span<float> destination)
    {
        var i = 0;

        if (Vector<float>.IsSupported && Vector.IsHardwareAccelerated)
        {
            for (; i <= destination.Length - Vector<float>.Count; i += Vector<float>.Count)
            {
                (Vector.Create(left[i..]) - Vector.Create(right[i..]))
                    .CopyTo(destination[i..]);
            }
        }

        for (; i < destination.Length; i++)
        {
            destination[i] = left[i] - right[i];
        }
    }

    /// <summary>Each lane multiplied by itself.</summary>
    internal static void SquareInto(ReadOnlySpan<float> field, Span<float> destination)
    {
        var i = 0;

        if (Vector<float>.IsSupported && Vector.IsHardwareAccelerated)
        {
            for (; i <= destination.Length - Vector<float>.Count; i += Vector<float>.Count)
            {
                var block = Vector.Create(field[i..]);
                (block * block).CopyTo(destination[i..]);
            }
        }

        for (; i < destination.Length; i++)
        {
            destination[i] = field[i] * field[i];
        }
    }

    /// <summary>
    /// The sum of the field.
    /// </summary>
    /// <remarks>
    /// Four vector accumulators while four vectors remain, combined once, then one
    /// vector at a time, then the scalar tail.
    /// </remarks>
    internal static float Sum(ReadOnlySpan<float> field)
    {
        var i = 0;
        float sum = 0;

        if (Vector<float>.IsSupported && Vector.IsHardwareAccelerated)
        {
            var width = Vector<float>.Count;

            if (field.Length >= width * 4)
            {
                var a = Vector<float>.Zero;
                var b = Vector<float>.Zero;
                var c = Vector<float>.Zero;
                var d = Vector<float>.Zero;

                for (; i <= field.Length - width * 4; i += width * 4)
                {
                    a += Vector.Create(field[i..]);
                    b += Vector.Create(field[(i + width)..]);
                    c += Vector.Create(field[(i + width * 2)..]);
                    d += Vector.Create(field[(i + width * 3)..]);
                }

                // The four sums are combined in a fixed pattern, so the total depends on
                // Vector<float>.Count and may differ from the scalar sum by rounding.
                sum = Vector.Sum(a + b + (c + d));
            }

            for (; i <= field.Length - width; i += width)
            {
                sum += Vector.Sum(Vector.Create(field[i..]));
            }
        }

        for (; i < field.Length; i++)
        {
            sum += field[i];
        }

        return sum;
    }

    /// <summary>
    /// The sum of squared deviations from <paramref name="mean"/>, without an
    /// intermediate buffer.
    /// </summary>
    internal static float SumOfSquaredDeviations(ReadOnlySpan<float> field, float mean)
    {
        var i = 0;
        float sum = 0;

        if (Vector<float>.IsSupported && Vector.IsHardwareAccelerated)
        {
            var average = new Vector<float>(mean);
            var accumulator = Vector<float>.Zero;
            Vector<float> deviation;

            for (; i <= field.Length - Vector<float>.Count; i += Vector<float>.Count)
            {
                deviation = Vector.Create(field[i..]) - average;
                accumulator += deviation * deviation;
            }

            sum = Vector.Sum(accumulator);
        }

        for (; i < field.Length; i++)
        {
            var deviation = field[i] - mean;
            sum += deviation * deviation;
        }

        return sum;
    }

    /// <summary>
    /// The <paramref name="mean"/>-centred <paramref name="contrast"/> expansion around
    /// <c>0.5</c> with its <c>[0,1]</c> clamp, in one pass over the field.
    /// </summary>
    internal static void Recentre(Span<float> field, float mean, float contrast)
    {
        var i = 0;

        if (Vector<float>.IsSupported && Vector.IsHardwareAccelerated)
        {
            var average = new Vector<float>(mean);
            var amplitude = new Vector<float>(contrast);
            var bias = new Vector<float>(0.5f);
            var floor = Vector<float>.Zero;
            var ceiling = Vector<float>.One;

            for (; i <= field.Length - Vector<float>.Count; i += Vector<float>.Count)
            {
                // Lanes compute the same expression in the same order as the scalar tail, so both
                // give equal results for each element.
                var pixel = (Vector.Create<float>(field[i..]) - average) * amplitude + bias;
                Vector.Min(Vector.Max(pixel, floor), ceiling).CopyTo(field[i..]);
            }
        }

        for (; i < field.Length; i++)
        {
            // A contrast of 1 with a mean of 0.5 leaves values in [0,1] as they are; anything
            // pushed outside is clamped.
            field[i] = Math.Clamp((field[i] - mean) * contrast + 0.5f, 0f, 1f);
        }
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so a negative remainder is lifted into range: -1 on
    /// extent 5 gives 4. An extent of zero throws.
    /// </summary>
    internal static int Wrap(int value, int extent)
    {
        var wrapped = value % extent;
        return wrapped < 0 ? wrapped + extent : wrapped;
    }
}
