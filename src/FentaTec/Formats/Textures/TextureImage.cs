using FentaTec.Core.Graphics;

namespace FentaTec.Formats.Textures;

/// <summary>
/// The decoded pictures of one texture: every retained level of the mip chain, level 0 first.
/// </summary>
/// <remarks>
/// Level sizes divide each dimension by two per level, clamped at one. The pixels live in one
/// buffer with per-level offsets (image.md §2.2, §4.4): level 0 at offset 0, and the level
/// accessors hand back views into it. A consumer that wants filtering builds the chain from
/// level 0 (<see cref="WithMipChain"/>) or reads the shipped chain from the payload.
/// </remarks>
public sealed class TextureImage
{
    private readonly Bgra32[] _pixels;
    private readonly int[] _levelOffsets;

    internal TextureImage(int width, int height, int mipLevels, Bgra32[] pixels, int[] levelOffsets)
    {
        Width = width;
        Height = height;
        MipLevels = mipLevels;
        _pixels = pixels;
        _levelOffsets = levelOffsets;
    }

    /// <summary>Creates a single-level image over existing level-0 BGRA pixels, rows top-down.</summary>
    /// <remarks>
    /// Call <see cref="WithMipChain"/> to give the image a mip chain.
    /// </remarks>
    public static TextureImage FromPixels(int width, int height, Bgra32[] pixels)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // Checked by division before multiplying, so width times height can never overflow int.
        if (width > int.MaxValue / height)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "The dimensions describe more pixels than this process can address.");
        }

        long required = (long)width * height;
        // A larger array is accepted; the extra tail can later hold a mip chain built in place.
        if (pixels.Length < required)
        {
            throw new ArgumentException($"A {width}x{height} image needs {required} pixels, got {pixels.Length}.", nameof(pixels));
        }

        // A single offset of zero: level 0 starts at the beginning of the block.
        return new(width, height, 1, pixels, new int[1]);
    }

    /// <summary>
    /// Builds every lower level from level 0 with the mip filter (image.md §6.2,
    /// games/igi/mip-chain.md §3.3) for an image that carries level 0 only.
    /// </summary>
    /// <remarks>
    /// A no-op on an image that already carries a chain or has no pixels.
    /// </remarks>
    public TextureImage WithMipChain()
    {
        // An image that already has a chain is returned unchanged; RebuildMipChain is the way to
        // replace one.
        if (MipLevels > 1 || Width <= 0 || Height <= 0)
        {
            return this;
        }

        // Build in the block's own tail when it has room; otherwise allocate the exact chain.
        if (_pixels.Length >= MipChainBuilder.ChainLength(Width, Height))
        {
            int[] offsets = MipChainBuilder.BuildInPlace(_pixels, Width, Height);
            return new(Width, Height, offsets.Length, _pixels, offsets);
        }

        (Bgra32[] chain, int[] chainOffsets) = MipChainBuilder.Build(_pixels, Width, Height);
        return new(Width, Height, chainOffsets.Length, chain, chainOffsets);
    }

    /// <summary>Regenerates the lower levels even when the image already carries one.</summary>
    /// <remarks>
    /// The carried chain is replaced by one built from level 0, in place when the pixel block has
    /// room for it.
    /// </remarks>
    public TextureImage RebuildMipChain()
    {
        if (Width <= 0 || Height <= 0)
        {
            return this;
        }

        // Unlike WithMipChain, any existing lower levels are overwritten from level 0.
        if (_pixels.Length >= MipChainBuilder.ChainLength(Width, Height))
        {
            int[] offsets = MipChainBuilder.BuildInPlace(_pixels, Width, Height);
            return new(Width, Height, offsets.Length, _pixels, offsets);
        }

        (Bgra32[] chain, int[] chainOffsets) = MipChainBuilder.Build(_pixels, Width, Height);
        return new(Width, Height, chainOffsets.Length, chain, chainOffsets);
    }

    /// <summary>Preserves rendered alpha coverage across every available level of the chain.</summary>
    public bool PreserveAlphaCoverage(float cutoff)
    {
        return AlphaCoverage.Preserve(_pixels, Width, Height, MipLevels, cutoff);
    }

    /// <summary>Widens low alpha on an authored single-layer cutout, without synthesising a mip chain.</summary>
    public bool WidenCutoutAlpha(float cutoff)
    {
        return AlphaCoverage.WidenCutout(_pixels, cutoff);
    }

    /// <summary>The level-0 picture's width in pixels.</summary>
    public int Width { get; }

    /// <summary>The level-0 picture's height in pixels.</summary>
    public int Height { get; }

    /// <summary>The number of levels carried, level 0 included.</summary>
    public int MipLevels { get; }

    /// <summary>
    /// The whole pixel block: level 0 at offset 0, each lower level after it (image.md §2.2).
    /// </summary>
    public ReadOnlySpan<Bgra32> Pixels => _pixels;

    /// <summary>
    /// One level's dimensions: each level-0 dimension halved per level, clamped at one.
    /// </summary>
    public (int Width, int Height) GetLevelSize(int level)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(level);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(level, MipLevels);
        // The clamp at one means a level's size can differ from plain halving, as used by the
        // decoder, only past the point where a dimension would reach zero.
        return (Math.Max(1, Width >> level), Math.Max(1, Height >> level));
    }

    /// <summary>One level's pixels: a view into the contiguous block at its recorded offset, row-major top-down.</summary>
    public ReadOnlySpan<Bgra32> GetLevel(int level)
    {
        (int width, int height) = GetLevelSize(level);
        // The slice length comes from the clamped size, so it relies on each recorded offset
        // leaving that many pixels after it.
        return _pixels.AsSpan(_levelOffsets[level], width * height);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return $"TextureImage {Width}x{Height} mips={MipLevels}";
    }
}
