using System;

namespace FentaTec.Core.Graphics
{
    /// <summary>
    /// Builds a texture's mip chain.
    /// </summary>
    /// <remarks>
    /// Level 0 is the source pixel for pixel, and every coarser level averages
    /// 2x2 texels of the level above it.
    /// </remarks>
    public static class LinearMipChain
    {
        /// <summary>Levels a width x height level zero carries down to 1x1.</summary>
        public static int LevelCount(int width, int height)
        {
            // Counts the levels by halving the larger extent: 8x3 gives 8, 4, 2, 1, so four
            // levels.
            int levels = 1;
            for (int extent = Math.Max(width, height); extent > 1; extent >>= 1)
            {
                levels++;
            }
            return levels;
        }

        /// <summary>
        /// The whole chain, level zero first, flattened level after level.
        /// </summary>
        /// <param name="levelZero">width x height linear pixels.</param>
        /// <returns>The chain and its level count (<see cref="LevelCount"/>).</returns>
        public static (Bgra32[] Levels, int LevelCount) Build(ReadOnlySpan<Bgra32> levelZero, int width, int height)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
            // Checks the product before computing it so width * height cannot overflow.
            if (width > int.MaxValue / height)
            {
                throw new ArgumentOutOfRangeException(nameof(width), "The dimensions describe more pixels than this process can address.");
            }
            int pixelCount = width * height;
            // A longer source is allowed; only the first width * height pixels are read.
            if (levelZero.Length < pixelCount)
            {
                throw new ArgumentException($"A {width}x{height} texture needs {pixelCount} pixels, got {levelZero.Length}.", nameof(levelZero));
            }
            int levelCount = LevelCount(width, height);
            int total = 0;
            // Start of each level in the flat chain.
            var offsets = new int[levelCount];
            for (int level = 0; level < levelCount; level++)
            {
                offsets[level] = total;
                // Each extent halves with a floor of one, so a 4x1 texture has levels 4x1, 2x1 and
                // 1x1, and the total is 7.
                total += Math.Max(1, width >> level) * Math.Max(1, height >> level);
            }
            var chain = new Bgra32[total];
            levelZero[..pixelCount].CopyTo(chain);
            // Levels are built in order because each one reads the level just written above it.
            for (int level = 1; level < levelCount; level++)
            {
                int sourceWidth = Math.Max(1, width >> (level - 1));
                int sourceHeight = Math.Max(1, height >> (level - 1));
                int targetWidth = Math.Max(1, width >> level);
                int targetHeight = Math.Max(1, height >> level);
                Halve(
                    chain.AsSpan(offsets[level - 1], sourceWidth * sourceHeight),
                    sourceWidth,
                    sourceHeight,
                    chain.AsSpan(offsets[level], targetWidth * targetHeight),
                    targetWidth,
                    targetHeight);
            }
            return (chain, levelCount);
        }

        /// <summary>
        /// Halve the source by averaging each 2x2 block per channel, rounding
        /// to nearest. An odd extent takes its last texel again on the odd side
        /// rather than leaving it out of the next level.
        /// </summary>
        private static void Halve(ReadOnlySpan<Bgra32> source, int sourceWidth, int sourceHeight, Span<Bgra32> target, int targetWidth, int targetHeight)
        {
            for (int y = 0; y < targetHeight; y++)
            {
                // On an odd or one-texel source, bottom and right clamp to the last row or column,
                // so that texel counts twice in the average.
                int top = Math.Min(y * 2, sourceHeight - 1);
                int bottom = Math.Min((y * 2) + 1, sourceHeight - 1);
                for (int x = 0; x < targetWidth; x++)
                {
                    int left = Math.Min(x * 2, sourceWidth - 1);
                    int right = Math.Min((x * 2) + 1, sourceWidth - 1);
                    var a = source[(top * sourceWidth) + left];
                    var b = source[(top * sourceWidth) + right];
                    var c = source[(bottom * sourceWidth) + left];
                    var d = source[(bottom * sourceWidth) + right];
                    // Adding 2 before dividing by 4 rounds to nearest: 1+1+2+2 = 6 gives 8/4 = 2,
                    // not 1.
                    target[(y * targetWidth) + x] = new Bgra32(
                        (byte)((a.B + b.B + c.B + d.B + 2) / 4),
                        (byte)((a.G + b.G + c.G + d.G + 2) / 4),
                        (byte)((a.R + b.R + c.R + d.R + 2) / 4),
                        (byte)((a.A + b.A + c.A + d.A + 2) / 4));
                }
            }
        }
    }
}
