using FentaTec.Core.Graphics;

namespace FentaTec.Formats.Textures;

/// <summary>
/// Builds a full mipmap chain for an uncompressed colour image.
/// </summary>
public static class MipChainBuilder
{
    /// <summary>
    /// The number of levels needed to reduce a texture until its largest
    /// dimension is one.
    /// </summary>
    public static int LevelCount(int width, int height)
    {
        var count = 1;

        // For example, 256×64 gives 9 levels: 256 halves 8 times to reach 1.
        for (var size = Math.Max(width, height); size > 1; size >>= 1)
        {
            count++;
        }

        return count;
    }

    /// <summary>
    /// Builds a contiguous chain from level zero followed by every reduced level.
    /// </summary>
    public static (Bgra32[] Pixels, int[] Offsets) Build(ReadOnlySpan<Bgra32> levelZero, int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // This guards width × height against int overflow before the multiplication below.
        if (width > int.MaxValue / height)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "The dimensions describe more pixels than this process can address.");
        }

        var level0 = width * height;
        if (levelZero.Length < level0)
        {
            throw new ArgumentException($"A {width}x{height} texture needs {level0} pixels, got {levelZero.Length}.", nameof(levelZero));
        }

        var pixels = new Bgra32[ChainLength(width, height)];
        levelZero[..level0].CopyTo(pixels);
        var offsets = BuildInPlace(pixels, width, height);
        return (pixels, offsets);
    }

    /// <summary>The number of pixels a full chain for these dimensions holds.</summary>
    /// <param name="width">Level zero's width.</param>
    /// <param name="height">Level zero's height.</param>
    public static int ChainLength(int width, int height)
    {
        var length = 0;
        var levels = LevelCount(width, height);
        for (var level = 0; level < levels; level++)
        {
            // Each dimension stops at 1 while the other keeps halving. For example, 4×1 gives 4 +
            // 2 + 1 = 7 pixels.
            length += Math.Max(1, width >> level) * Math.Max(1, height >> level);
        }

        return length;
    }

    /// <summary>
    /// Builds the reduced levels of a mip chain inside a buffer that already
    /// holds level zero, without allocating.
    /// </summary>
    /// <param name="chain">
    /// Level zero at the front, with room for every level after it —
    /// <see cref="ChainLength"/> pixels in all.
    /// </param>
    /// <param name="width">Level zero's width.</param>
    /// <param name="height">Level zero's height.</param>
    /// <returns>Where each level starts, in the buffer.</returns>
    public static int[] BuildInPlace(Span<Bgra32> chain, int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        var levels = LevelCount(width, height);
        var length = 0;
        var offsets = new int[levels];
        for (var level = 0; level < levels; level++)
        {
            offsets[level] = length;
            length += Math.Max(1, width >> level) * Math.Max(1, height >> level);
        }

        if (chain.Length < length)
        {
            throw new ArgumentException($"A {width}x{height} chain needs {length} pixels, the buffer holds {chain.Length}.", nameof(chain));
        }

        // Each level is read from the one before it, which has already been written, so the levels
        // must be built in order.
        var all = chain;

        for (var level = 1; level < levels; level++)
        {
            var sourceWidth = Math.Max(1, width >> (level - 1));
            var sourceHeight = Math.Max(1, height >> (level - 1));
            var targetWidth = Math.Max(1, width >> level);
            var targetHeight = Math.Max(1, height >> level);

            var source = all.Slice(offsets[level - 1], sourceWidth * sourceHeight);
            var target = all.Slice(offsets[level], targetWidth * targetHeight);
            Halve(source, sourceWidth, sourceHeight, target, targetWidth, targetHeight);
        }

        return offsets;
    }

    private static void Halve(ReadOnlySpan<Bgra32> source, int sourceWidth, int sourceHeight, Span<Bgra32> target, int targetWidth, int targetHeight)
    {
        for (var y = 0; y < targetHeight; y++)
        {
            // Clamping repeats the last row or column when a source dimension is 1. Only odd
            // leftovers beyond that are dropped.
            var sourceY0 = Math.Min(y * 2, sourceHeight - 1);
            var sourceY1 = Math.Min(y * 2 + 1, sourceHeight - 1);
            for (var x = 0; x < targetWidth; x++)
            {
                var sourceX0 = Math.Min(x * 2, sourceWidth - 1);
                var sourceX1 = Math.Min(x * 2 + 1, sourceWidth - 1);
                var p00 = source[sourceY0 * sourceWidth + sourceX0];
                var p10 = source[sourceY0 * sourceWidth + sourceX1];
                var p01 = source[sourceY1 * sourceWidth + sourceX0];
                var p11 = source[sourceY1 * sourceWidth + sourceX1];

                var a0 = (float)p00.A;
                var a1 = (float)p10.A;
                var a2 = (float)p01.A;
                var a3 = (float)p11.A;
                var premultipliedAlpha = a0 + a1 + a2 + a3;
                float blue, green, red;
                // Weighting by alpha keeps fully transparent texels from bleeding their colour
                // into visible ones. If all four are transparent, a plain mean keeps a colour at
                // all.
                if (premultipliedAlpha > 0f)
                {
                    blue = (SrgbToLinear[p00.B] * a0 + SrgbToLinear[p10.B] * a1 + SrgbToLinear[p01.B] * a2 + SrgbToLinear[p11.B] * a3) / premultipliedAlpha;
                    green = (SrgbToLinear[p00.G] * a0 + SrgbToLinear[p10.G] * a1 + SrgbToLinear[p01.G] * a2 + SrgbToLinear[p11.G] * a3) / premultipliedAlpha;
                    red = (SrgbToLinear[p00.R] * a0 + SrgbToLinear[p10.R] * a1 + SrgbToLinear[p01.R] * a2 + SrgbToLinear[p11.R] * a3) / premultipliedAlpha;
                }
                else
                {
                    blue = (SrgbToLinear[p00.B] + SrgbToLinear[p10.B] + SrgbToLinear[p01.B] + SrgbToLinear[p11.B]) * .25f;
                    green = (SrgbToLinear[p00.G] + SrgbToLinear[p10.G] + SrgbToLinear[p01.G] + SrgbToLinear[p11.G]) * .25f;
                    red = (SrgbToLinear[p00.R] + SrgbToLinear[p10.R] + SrgbToLinear[p01.R] + SrgbToLinear[p11.R]) * .25f;
                }

                // Rounded mean. The +2 makes an average of 127.5 become 128.
                var alpha = (p00.A + p10.A + p01.A + p11.A + 2) / 4;
                target[y * targetWidth + x] = new Bgra32(
                    LinearToSrgbByte(blue),
                    LinearToSrgbByte(green),
                    LinearToSrgbByte(red),
                    (byte)alpha);
            }
        }
    }

    private static readonly float[] SrgbToLinear = BuildSrgbToLinear();
    private static readonly float[] EncodeThresholds = BuildEncodeThresholds();
    private static readonly byte[] CoarseEncode = BuildCoarseEncode();
    private const int CoarseSteps = 4096;

    private static float[] BuildSrgbToLinear()
    {
        var result = new float[256];
        for (var value = 0; value < 256; value++)
        {
            var srgb = value / 255f;
            // The sRGB decoding curve, with a linear part below 0.04045.
            result[value] = srgb <= .04045f
                ? srgb / 12.92f
                : MathF.Pow((srgb + .055f) / 1.055f, 2.4f);
        }

        return result;
    }

    internal static byte LinearToSrgbByte(float linear)
    {
        // NaN and negative intensities are absent light.
        if (!(linear > 0f))
        {
            return EncodeExactly(linear);
        }

        // This is exact rather than lossy: the coarse table gives a nearby
        // code, and stepping it up or down against the lowest input of each
        // code selects the same output as the powf, but with compares and a
        // table load.
        var i = linear >= 1f ? CoarseSteps : (int)(linear * CoarseSteps);
        var code = CoarseEncode[i];
        // Each code's threshold is the smallest input that encodes to it. Walking up and then down
        // therefore lands on exactly what EncodeExactly gives.
        while (code < 255 && linear >= EncodeThresholds[code + 1])
        {
            code++;
        }

        while (code > 0 && linear < EncodeThresholds[code])
        {
            code--;
        }

        return code;
    }

    internal static byte EncodeExactly(float linear)
    {
        var srgb = linear <= .0031308f ? linear * 12.92f : 1.055f * MathF.Pow(linear, 1 / 2.4f) - .055f;
        // Round, then clamp, so values above 1 encode to 255 and negatives to 0.
        return (byte)Math.Clamp((int)MathF.Round(srgb * 255f), 0, 255);
    }

    private static float[] BuildEncodeThresholds()
    {
        var thresholds = new float[256];
        // Every input at or above negative infinity reaches code 0, which ends the downward walk.
        thresholds[0] = float.NegativeInfinity;
        for (var code = 1; code < 256; code++)
        {
            // The encoding is monotonic in its input, and non-negative
            // float32 values order the same way as their bit patterns read
            // as signed integers. Bisecting the patterns between zero and
            // two therefore finds the lowest input that encodes to this
            // code in about thirty steps.
            var low = 0;
            // Bits for 2.0 are an upper bound, since every code up to 255 is reached by 1.0.
            var high = BitConverter.SingleToInt32Bits(2f);

            while (low < high)
            {
                var mid = low + (high - low) / 2;

                if (EncodeExactly(BitConverter.Int32BitsToSingle(mid)) >= code)
                {
                    high = mid;
                }
                else
                {
                    low = mid + 1;
                }
            }

            thresholds[code] = BitConverter.Int32BitsToSingle(low);
        }

        return thresholds;
    }

    private static byte[] BuildCoarseEncode()
    {
        var result = new byte[CoarseSteps + 1];
        for (var i = 0; i <= CoarseSteps; i++)
        {
            result[i] = EncodeExactly((float)i / CoarseSteps);
        }

        return result;
    }
}
