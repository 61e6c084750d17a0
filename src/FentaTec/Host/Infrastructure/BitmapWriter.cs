using System.Buffers.Binary;
using FentaTec.Core.Graphics;

namespace FentaTec.Host.Infrastructure;

/// <summary>
/// Minimal BMP encoder: BGRA bytes top-down → 32-bpp BI_RGB bitmap file
/// with a <c>BITMAPINFOHEADER</c>.
/// </summary>
public static class BitmapWriter
{
    /// <summary>
    /// BMP file header and BITMAPINFOHEADER sizes in bytes.
    /// </summary>
    private const int FileHeaderSize = 14;
    private const int InfoHeaderSize = 40;

    /// <summary>
    /// Writes <paramref name="pixels"/>, <paramref name="width"/> by <paramref name="height"/> in
    /// rows from the top, to <paramref name="path"/>. The file keeps BMP's bottom-up row order.
    /// </summary>
    public static void Write(string path, int width, int height, ReadOnlySpan<Bgra32> pixels)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentOutOfRangeException.ThrowIfNegative(width);
        ArgumentOutOfRangeException.ThrowIfNegative(height);
        if (pixels.Length < width * height)
        {
            throw new ArgumentException($"{width}x{height} needs {width * height} pixels, not {pixels.Length}.", nameof(pixels));
        }

        int imageSize = width * height * 4;
        byte[] file = new byte[FileHeaderSize + InfoHeaderSize + imageSize];
        Span<byte> bytes = file;

        // BITMAPFILEHEADER: "BM", the file size, two reserved words, the offset of the pixels.
        bytes[0] = (byte)'B';
        bytes[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(bytes[2..], file.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bytes[10..], FileHeaderSize + InfoHeaderSize);

        // BITMAPINFOHEADER: one plane of 32 bits, uncompressed (BI_RGB = 0).
        Span<byte> info = bytes[FileHeaderSize..];
        BinaryPrimitives.WriteInt32LittleEndian(info, InfoHeaderSize);
        BinaryPrimitives.WriteInt32LittleEndian(info[4..], width);
        BinaryPrimitives.WriteInt32LittleEndian(info[8..], height);
        BinaryPrimitives.WriteInt16LittleEndian(info[12..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(info[14..], 32);
        BinaryPrimitives.WriteInt32LittleEndian(info[20..], imageSize);

        // Thirty-two-bit rows need no padding; the last row of the picture is the first in the file.
        Span<byte> image = bytes[(FileHeaderSize + InfoHeaderSize)..];
        for (int row = 0; row < height; row++)
        {
            ReadOnlySpan<Bgra32> source = pixels.Slice(row * width, width);
            Span<byte> target = image.Slice((height - 1 - row) * width * 4, width * 4);
            for (int x = 0; x < width; x++)
            {
                Bgra32 pixel = source[x];
                target[x * 4] = pixel.B;
                target[x * 4 + 1] = pixel.G;
                target[x * 4 + 2] = pixel.R;
                target[x * 4 + 3] = pixel.A;
            }
        }

        File.WriteAllBytes(path, file);
    }
}
