using System;
using System.Runtime.InteropServices;
using BCnEncoder.Decoder;
using BCnEncoder.Encoder;
using BCnEncoder.Encoder.Options;
using BCnEncoder.Shared;
using FentaTec.Core.Graphics;

namespace FentaTec.Formats.Textures;

/// <summary>
/// Encodes and decodes one mip level of block-compressed texture, through BCnEncoder.NET.
/// </summary>
public static class BlockCodec
{
    /// <summary>
    /// Encodes one level of BGRA pixels to block bytes.
    /// </summary>
    public static byte[] Encode(ReadOnlySpan<Bgra32> pixels, int width, int height, BlockFormat format, BlockQuality quality)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        if (pixels.Length < width * height)
            throw new ArgumentException($"A {width}x{height} level needs {width * height} pixels.", nameof(pixels));

        // A fresh encoder is made per call, so options are never shared between callers.
        var encoder = new BcEncoder(Compression(format));
        // Mipmaps are off because each call handles exactly one level; the caller builds the
        // chain.
        encoder.OutputOptions.GenerateMipMaps = false;
        encoder.OutputOptions.Quality = quality == BlockQuality.Fast ? CompressionQuality.Fast
            : quality == BlockQuality.Best ? CompressionQuality.BestQuality
            : CompressionQuality.Balanced;
        // Serial encoding keeps each call on its calling thread.
        encoder.Options.IsParallel = false;

        // Only the first width*height pixels are sent, so a longer span is allowed.
        var source = MemoryMarshal.AsBytes(pixels[..(width * height)]);
        var blocks = encoder.EncodeToRawBytes(source, width, height, PixelFormat.Bgra32, 0,
            out _, out _);

        // The encoder's output must match the container's pitch exactly, or the written
        // level would splice rows - refuse rather than write a damaged texture.
        int expected = BlockCompression.LevelBytes(format, width, height);
        if (blocks.Length != expected)
            throw new TextureFormatException($"Encoding a {width}x{height} level to {format} gave {blocks.Length} bytes, expected {expected}.");
        return blocks;
    }

    /// <summary>
    /// Decodes one block level to BGRA.
    /// </summary>
    public static void Decode(ReadOnlySpan<byte> blocks, int width, int height, BlockFormat format, Span<Bgra32> destination)
    {
        if (destination.Length < width * height)
            throw new ArgumentException($"A {width}x{height} level needs {width * height} pixels.", nameof(destination));

        var decoder = new BcDecoder { Options = { IsParallel = false } };
        // The blocks are copied into an array because the decoder takes an array, not a span.
        var colors = decoder.DecodeRaw(blocks.ToArray(), width, height, Compression(format));
        for (int i = 0; i < width * height; i++)
        {
            var color = colors[i];
            // The decoded colours are reordered into BGRA.
            destination[i] = new Bgra32(color.b, color.g, color.r, color.a);
        }
    }

    /// <summary>
    /// Only DXT1 and BC7 map to a decoder format; any other value throws.
    /// </summary>
    private static CompressionFormat Compression(BlockFormat format) => format switch
    {
        BlockFormat.Bc1 => CompressionFormat.Bc1,
        BlockFormat.Bc7 => CompressionFormat.Bc7,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Not a block format."),
    };
}
