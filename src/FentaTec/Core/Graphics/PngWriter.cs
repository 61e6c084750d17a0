/*
 * Encodes Bgra32 pixels as an 8-bit RGBA PNG written straight to a stream. Write checks the
 * arguments, then emits the signature, an IHDR chunk, a single IDAT chunk holding all of Deflate's
 * output and an empty IEND chunk, each framed with its CRC by WriteChunk. Deflate puts each row's
 * bytes in RGBA order and lets Apply try all five filters against the previous unfiltered row. It
 * keeps the lowest-scoring result and compresses the whole filtered buffer with ZLibStream.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace FentaTec.Core.Graphics;

/// <summary>
/// Writes a BGRA image as an RGBA PNG (8-bit per channel, filtered, deflate-compressed).
/// </summary>
public static class PngWriter
{
    /// <summary>The eight bytes that open every PNG file (the RFC 2083 signature).</summary>
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// File.Create replaces any existing file, and the stream is disposed once the image is written
    /// or writing throws.
    /// </summary>
    public static void Write(string path, ReadOnlySpan<Bgra32> pixels, int width, int height)
    {
        using FileStream stream = File.Create(path);
        Write(stream, pixels, width, height);
    }

    public static void Write(Stream destination, ReadOnlySpan<Bgra32> pixels, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // Guarantees that width * height fits in int before it is computed below.
        if (width > int.MaxValue / height)
            throw new ArgumentOutOfRangeException(nameof(width), "The dimensions describe more pixels than this process can address.");
        // Guarantees that the filtered buffer, one filter byte plus four bytes per pixel for every
        // row, can be allocated with an int length.
        if (height * ((long)width * 4 + 1) > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(width), "The filtered PNG scanlines exceed this process's addressable buffer limit.");
        int needed = width * height;
        // Pixels beyond width * height are ignored.
        if (pixels.Length < needed)
            throw new ArgumentException($"A {width}x{height} image needs {needed} pixels, got {pixels.Length}.", nameof(pixels));

        destination.Write(Signature);

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(0, 4), width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4, 4), height);
        header[8] = 8;        // bit depth
        header[9] = 6;        // colour type: RGBA
        header[10] = 0;       // compression method
        header[11] = 0;       // filter method
        header[12] = 0;       // interlace: none
        WriteChunk(destination, "IHDR"u8, header);

        WriteChunk(destination, "IDAT"u8, Deflate(pixels, width, height));
        WriteChunk(destination, "IEND"u8, []);
    }

    /// <summary>Filters every scanline (choosing the cheapest by the usual sum-of-deviations heuristic)
    /// and compresses the result.</summary>
    private static byte[] Deflate(ReadOnlySpan<Bgra32> pixels, int width, int height)
    {
        int rowBytes = width * 4;
        int stride = rowBytes + 1;
        // Laid out as height rows of a filter byte followed by rowBytes filtered bytes.
        var filtered = new byte[stride * height];

        // previous starts all zero, which is what PNG filters use above the first row.
        var previous = new byte[rowBytes];
        var current = new byte[rowBytes];
        var trial = new byte[rowBytes];

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                var pixel = pixels[y * width + x];
                int p = x * 4;
                current[p] = pixel.R;
                current[p + 1] = pixel.G;
                current[p + 2] = pixel.B;
                current[p + 3] = pixel.A;
            }

            int rowStart = y * stride;
            long bestScore = long.MaxValue;
            // On equal scores the lower-numbered filter is kept, since only a strictly lower score
            // replaces the choice.
            for (byte filter = 0; filter <= 4; filter++)
            {
                long score = Apply(filter, current, previous, trial);
                if (score < bestScore)
                {
                    bestScore = score;
                    filtered[rowStart] = filter;
                    // trial is overwritten by the next filter, so the winning bytes are copied out
                    // at once.
                    trial.CopyTo(filtered.AsSpan(rowStart + 1, rowBytes));
                }
            }

            (previous, current) = (current, previous);
        }

        using var stream = new MemoryStream();
        // Disposing the ZLibStream flushes the last compressed data into stream, and leaveOpen
        // keeps that stream usable for ToArray.
        using (var deflater = new ZLibStream(stream, CompressionLevel.Optimal, leaveOpen: true))
            deflater.Write(filtered);
        return stream.ToArray();
    }

    /// <summary>Applies one filter to <paramref name="current"/>, writing the result to
    /// <paramref name="destination"/>. Returns the sum of the filtered bytes' deviation from zero
    /// (treating each as a signed byte), which is the customary proxy for compressibility.</summary>
    private static long Apply(byte filter, ReadOnlySpan<byte> current, ReadOnlySpan<byte> previous, Span<byte> destination)
    {
        long score = 0;
        for (int i = 0; i < current.Length; i++)
        {
            // Pixels are four bytes wide, so the first pixel's left and upper-left neighbours are
            // zero.
            byte left = i >= 4 ? current[i - 4] : (byte)0;
            byte up = previous[i];
            byte upLeft = i >= 4 ? previous[i - 4] : (byte)0;

            // Byte casts wrap modulo 256, the inverse of the decoder's additions; the filter 3
            // average is computed in int before the cast.
            byte filtered = filter switch
            {
                0 => current[i],
                1 => (byte)(current[i] - left),
                2 => (byte)(current[i] - up),
                3 => (byte)(current[i] - (left + up) / 2),
                _ => (byte)(current[i] - Paeth(left, up, upLeft)),
            };
            destination[i] = filtered;
            // A wrapped byte of 250 stands for -6 and scores 6, so small positive and small
            // negative residues both count as cheap.
            score += filtered < 128 ? filtered : 256 - filtered;
        }
        return score;
    }

    /// <summary>
    /// The same predictor as the reader's, with the same tie order: left, then up, then upper-left.
    /// </summary>
    private static byte Paeth(byte left, byte up, byte upLeft)
    {
        int estimate = left + up - upLeft;
        int byLeft = Math.Abs(estimate - left);
        int byUp = Math.Abs(estimate - up);
        int byUpLeft = Math.Abs(estimate - upLeft);
        if (byLeft <= byUp && byLeft <= byUpLeft) return left;
        if (byUp <= byUpLeft) return up;
        return upLeft;
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>Emits one chunk: length, type, payload, CRC32 (covering type and payload).</summary>
    private static void WriteChunk(Stream destination, ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        // The length field counts only the payload, big-endian; the type and CRC are not included.
        Span<byte> lengthField = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(lengthField, data.Length);
        destination.Write(lengthField);
        destination.Write(type);
        destination.Write(data);

        // CRC-32 over the four-byte chunk type then the payload.
        uint crc = 0xFFFFFFFFu;
        crc = Accumulate(crc, type);
        crc = Accumulate(crc, data);

        Span<byte> crcField = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crcField, crc ^ 0xFFFFFFFFu);
        destination.Write(crcField);
    }

    private static uint Accumulate(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (byte value in data)
            crc = CrcTable[(int)(crc ^ value) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    /// <summary>
    /// Builds the same 256-entry CRC-32 lookup table as the reader, so Accumulate handles one byte
    /// per lookup.
    /// </summary>
    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint value = i;
            for (int bit = 0; bit < 8; bit++)
                value = (value & 1) != 0 ? 0xEDB88320u ^ (value >> 1) : value >> 1;
            table[i] = value;
        }
        return table;
    }
}
