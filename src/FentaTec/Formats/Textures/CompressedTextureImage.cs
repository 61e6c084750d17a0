using System;
using FentaTec.Core.Graphics;

namespace FentaTec.Formats.Textures;

/// <summary>
/// One texture held compressed: per-level block bytes with the real pitches, plus the BGRA
/// proxy the renderer uploads.
/// </summary>
/// <remarks>
/// <see cref="Levels"/> holds the chain from level 0 down to the smallest level, each level
/// at its native pitch; level sizes halve per level down to 1.
/// </remarks>
public sealed class CompressedTextureImage
{
    // Per-level byte offsets, cached at construction.
    private readonly int[] _levelOffsets;

    /// <summary>
    /// Wraps the block levels; <paramref name="levels"/> may be longer than the chain.
    /// </summary>
    public CompressedTextureImage(BlockFormat format, int width, int height, int mipLevels,
        ReadOnlyMemory<byte> levels, bool isCutout, TextureImage proxy)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(mipLevels);
        // The buffer may hold trailing bytes, and the chain is trimmed to its exact length below.
        long chainBytes = BlockCompression.ChainBytes(format, width, height, mipLevels);
        if (levels.Length < chainBytes)
            throw new ArgumentException($"A {width}x{height} {format} chain of {mipLevels} level(s) needs {chainBytes} bytes, got {levels.Length}.", nameof(levels));

        Format = format;
        Width = width;
        Height = height;
        MipLevels = mipLevels;
        Levels = levels[..(int)chainBytes];
        IsCutout = isCutout;
        Proxy = proxy;

        _levelOffsets = new int[mipLevels];
        int offset = 0;
        for (int level = 0; level < mipLevels; level++)
        {
            _levelOffsets[level] = offset;
            // Level sizes halve with a floor of 1: a 256x64 texture's level 7 is 2x1.
            offset += BlockCompression.LevelBytes(format, Math.Max(1, width >> level), Math.Max(1, height >> level));
        }
    }

    /// <summary>The block code the levels carry.</summary>
    public BlockFormat Format { get; }

    /// <summary>Level 0's width in texels.</summary>
    public int Width { get; }

    /// <summary>Level 0's height in texels.</summary>
    public int Height { get; }

    /// <summary>How many levels the chain holds.</summary>
    public int MipLevels { get; }

    /// <summary>The block bytes, level 0 through the smallest level, each level native pitch.</summary>
    public ReadOnlyMemory<byte> Levels { get; }

    /// <summary>
    /// Whether the source reads as an alpha cutout.
    /// </summary>
    public bool IsCutout { get; }

    /// <summary>The BGRA image the renderer uploads.</summary>
    public TextureImage Proxy { get; }

    /// <summary>One level's block bytes at the native pitch.</summary>
    public ReadOnlyMemory<byte> GetLevel(int level)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(level);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(level, MipLevels);
        var (width, height) = GetLevelSize(level);
        return Levels.Slice(_levelOffsets[level], BlockCompression.LevelBytes(Format, width, height));
    }

    /// <summary>One level's dimensions.</summary>
    public (int Width, int Height) GetLevelSize(int level)
        => (Math.Max(1, Width >> level), Math.Max(1, Height >> level));

    /// <summary>
    /// Decodes every level to BGRA, level by level, into one mip-chained image.
    /// </summary>
    public TextureImage Decode()
    {
        int total = 0;
        for (int level = 0; level < MipLevels; level++)
        {
            var (w, h) = GetLevelSize(level);
            total += w * h;
        }

        var mips = new Bgra32[total];
        var offsets = new int[MipLevels];
        int offset = 0;
        for (int level = 0; level < MipLevels; level++)
        {
            var (w, h) = GetLevelSize(level);
            offsets[level] = offset;
            // Each level decodes straight into its own slice, so levels never overlap in the
            // output.
            BlockCodec.Decode(GetLevel(level).Span, w, h, Format, mips.AsSpan(offset, w * h));
            offset += w * h;
        }
        return new TextureImage(Width, Height, MipLevels, mips, offsets);
    }

    /// <inheritdoc />
    public override string ToString() => $"CompressedTextureImage {Format} {Width}x{Height} mips={MipLevels}";
}
