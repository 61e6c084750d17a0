using System;
using System.Buffers.Binary;
using FentaTec.Core.Graphics;

namespace FentaTec.Formats.Textures;

/// <summary>
/// A Windows DIB, the container a terrain detail texture arrives in.
/// </summary>
/// <remarks>
/// Only uncompressed 24- and 32-bit BITMAPINFOHEADER bitmaps are read. 24-bit pixels read as
/// opaque; 32-bit pixels keep their stored alpha.
/// </remarks>
public sealed class BitmapImage
{
    /// <summary>The 'BM' file header's length.</summary>
    public const int FileHeaderSize = 14;
    /// <summary>The BITMAPINFOHEADER's length.</summary>
    public const int InfoHeaderSize = 40;

    private readonly Bgra32[] _pixels;

    private BitmapImage(int width, int height, Bgra32[] pixels)
    {
        Width = width;
        Height = height;
        _pixels = pixels;
    }

    /// <summary>The image's width in pixels.</summary>
    public int Width { get; }

    /// <summary>The image's height in pixels: a negative DIB height, top-down, reads as its absolute value.</summary>
    public int Height { get; }

    /// <summary>Row-major pixels, top row first.</summary>
    public ReadOnlySpan<Bgra32> Pixels => _pixels;

    /// <summary>Reads the filesystem entry's bytes.</summary>
    /// <exception cref="BitmapFormatException">The data is not an uncompressed 24- or 32-bit DIB.</exception>
    public static BitmapImage Read(ReadOnlySpan<byte> data)
    {
        if (data.Length < FileHeaderSize + InfoHeaderSize)
            throw new BitmapFormatException($"A bitmap is {data.Length} bytes, too short for its headers.");
        // The size check comes first, so these reads and the header offsets below stay in bounds.
        if (data[0] != (byte)'B' || data[1] != (byte)'M')
            throw new BitmapFormatException("A bitmap does not start with 'BM'.");

        int pixelOffset = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(10));
        // The info header's size field is read as its version; larger V4 and V5 headers are
        // refused.
        int infoSize = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(FileHeaderSize));
        if (infoSize != InfoHeaderSize)
            throw new BitmapFormatException($"A bitmap declares a {infoSize}-byte info header; only {InfoHeaderSize} is supported.");

        int width = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(18));
        int rawHeight = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(22));
        int bitCount = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(28));
        int compression = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(30));
        if (compression != 0)
            throw new BitmapFormatException($"A bitmap declares compression {compression}; only BI_RGB is supported.");
        if (bitCount != 24 && bitCount != 32)
            throw new BitmapFormatException($"A bitmap is {bitCount} bits per pixel; only 24 and 32 are supported.");

        bool topDown = rawHeight < 0;
        // A negative height marks top-down rows, and its absolute value is the real height.
        int height = Math.Abs(rawHeight);
        if (width <= 0 || height == 0)
            throw new BitmapFormatException($"A bitmap declares an extent of {width}x{rawHeight}.");

        int pixelSize = bitCount / 8;
        // With 3-byte pixels, a 5-wide row is 15 bytes and pads to 16.
        int stride = (width * pixelSize + 3) & ~3;          // Rows pad to four bytes.
        // The size is a long so the check against the data length cannot overflow for large
        // extents.
        long pixelBytes = (long)stride * height;
        // The pixel data must start after both headers and fit wholly inside the data.
        if (pixelOffset < FileHeaderSize + InfoHeaderSize || pixelOffset + pixelBytes > data.Length)
            throw new BitmapFormatException($"A {width}x{height} bitmap needs {pixelBytes} pixel bytes at offset {pixelOffset}, past its {data.Length}-byte end.");

        var pixels = new Bgra32[width * height];
        var rows = data.Slice(pixelOffset, (int)pixelBytes);
        for (int row = 0; row < height; row++)
        {
            // DIB rows run bottom-up unless the height is negative.
            int source = topDown ? row : height - 1 - row;
            var line = rows.Slice(source * stride, stride);
            int destination = row * width;
            for (int x = 0; x < width; x++)
            {
                var p = line.Slice(x * pixelSize);
                // Each pixel is stored B, G, R, A in memory. 24-bit pixels get alpha 255.
                pixels[destination + x] = new Bgra32(p[0], p[1], p[2], bitCount == 32 ? p[3] : (byte)255);
            }
        }
        return new BitmapImage(width, height, pixels);
    }

    /// <summary>One pixel, top-left corner first.</summary>
    public Bgra32 GetPixel(int x, int y)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(x, Width);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(y, Height);
        return _pixels[y * Width + x];
    }

    /// <inheritdoc />
    public override string ToString() => $"bitmap {Width}x{Height}";
}
