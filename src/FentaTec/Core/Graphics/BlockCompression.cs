namespace FentaTec.Core.Graphics;

/// <summary>
/// Sizes of block-compressed texture data, stored as square blocks of texels.
/// </summary>
public static class BlockCompression
{
    /// <summary>Texels along each side of a block.</summary>
    public const int BlockSize = 4;

    /// <summary>Bytes one block of <paramref name="format"/> takes.</summary>
    public static int BlockBytes(BlockFormat format) => format switch
    {
        BlockFormat.Bc1 => 8,
        BlockFormat.Bc7 => 16,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Not a block format."),
    };

    public static int RowBytes(BlockFormat format, int width) => Blocks(width) * BlockBytes(format);

    public static int LevelBytes(BlockFormat format, int width, int height) =>
        Blocks(width) * Blocks(height) * BlockBytes(format);

    /// <summary>
    /// Bytes of a mip chain of <paramref name="levels"/> levels, each half the size of
    /// the one before and never smaller than one texel.
    /// </summary>
    public static long ChainBytes(BlockFormat format, int width, int height, int levels)
    {
        long total = 0;

        for (var level = 0; level < levels; level++)
        {
            // A 10 by 6 texture at level 1 is 5 by 3, which still takes 2 by 1 blocks; below one
            // texel the size stays at 1.
            total += LevelBytes(format, Math.Max(1, width >> level), Math.Max(1, height >> level));
        }

        return total;
    }

    /// <summary>
    /// Rounding up means any partial block costs a whole one: 5 texels take 2 blocks, and 0 takes
    /// 1.
    /// </summary>
    private static int Blocks(int texels) => (Math.Max(1, texels) + BlockSize - 1) / BlockSize;
}
