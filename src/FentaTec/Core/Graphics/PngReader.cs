/*
 * Decodes a PNG held in memory into an array of Bgra32 pixels. Read walks the chunks once,
 * checking each CRC and the chunk order, taking the image geometry from IHDR and recording where
 * each IDAT payload lies. It then joins those payloads into a pooled buffer and inflates them with
 * ZLibStream into a second pooled buffer. Unfilter undoes each scanline's filter in place, top row
 * first, and converts it through ConvertRow. Both pooled buffers go back to the pool before Read
 * returns or throws.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace FentaTec.Core.Graphics;

/// <summary>
/// Reads non-interlaced 8- and 16-bit PNGs (grey, grey with alpha, RGB or RGBA) into BGRA pixels.
/// Pixel count, compressed size and decoded size are each bounded, whatever the file declares.
/// </summary>
public static class PngReader
{
    /// <summary>The pixel count a decoded image may address.</summary>
    private const int MaxPixelCount = 1 << 24;

    /// <summary>Largest compressed payload accepted.</summary>
    private const int MaxCompressedBytes = 64 << 20;

    /// <summary>
    /// Caps the inflated scanline bytes, filter bytes included, both as IHDR declares them and as
    /// the zlib stream actually produces them.
    /// </summary>
    private const int MaxDecodedBytes = 64 << 20;

    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// Reads the whole file into memory, then decodes it like the span overload.
    /// </summary>
    public static (Bgra32[] Pixels, int Width, int Height) Read(string path)
        => Read(File.ReadAllBytes(path));

    public static (Bgra32[] Pixels, int Width, int Height) Read(ReadOnlySpan<byte> data) => Read(data, null);

    /// <summary>
    /// capacity, when given, is called with the width and height and may ask for a pixel array
    /// longer than width times height; the extra entries stay default.
    /// </summary>
    public static (Bgra32[] Pixels, int Width, int Height) Read(
        ReadOnlySpan<byte> data, Func<int, int, int>? capacity)
    {
        if (data.Length < Signature.Length || !data[..Signature.Length].SequenceEqual(Signature))
            throw new InvalidDataException("Not a PNG: the signature does not match.");

        // bitDepth holds bytes per sample, 1 or 2, once IHDR is read.
        int width = 0, height = 0, channels = 0, bitDepth = 1;
        bool sawHeader = false, sawData = false, sawEnd = false;
        // Offsets and lengths of IDAT payloads within data; image data may be split over several
        // IDAT chunks, which must be joined in order before inflating.
        var fragments = new List<(int Offset, int Length)>();
        long compressed = 0;
        int position = Signature.Length;

        // Each chunk is a 4-byte big-endian length, a 4-byte type, the payload and a 4-byte CRC,
        // so at least 8 bytes must remain to read a chunk header.
        while (position + 8 <= data.Length)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(data.Slice(position, 4));
            var type = data.Slice(position + 4, 4);
            int payload = position + 8;
            // Written as a subtraction so that payload + length + 4 cannot overflow int; with 100
            // bytes of data, payload 16 and length 90, the test 16 > 100 - 90 - 4 = 6 rejects a
            // chunk whose CRC would end at byte 110.
            if (length < 0 || payload > data.Length - length - 4)
                throw new InvalidDataException("Truncated PNG: a chunk runs past the end of the file.");
            uint declared = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(payload + length, 4));
            // The CRC covers the type and the payload but not the length.
            if (declared != Crc(type, data.Slice(payload, length)))
                throw new InvalidDataException("Invalid PNG: a chunk CRC does not match its contents.");
            if (!sawHeader && !type.SequenceEqual("IHDR"u8))
                throw new InvalidDataException("Invalid PNG: IHDR must be the first chunk.");

            if (type.SequenceEqual("IHDR"u8))
            {
                if (sawHeader) throw new InvalidDataException(
                    "Invalid PNG: IHDR must be the first and only header chunk.");
                if (length != 13)
                    throw new InvalidDataException("Invalid PNG: IHDR must be 13 bytes.");
                width = BinaryPrimitives.ReadInt32BigEndian(data.Slice(payload, 4));
                height = BinaryPrimitives.ReadInt32BigEndian(data.Slice(payload + 4, 4));
                // IHDR holds the width and height, then one byte each for bit depth, colour type,
                // compression method, filter method and interlace method.
                byte depth = data[payload + 8];
                if (depth != 8 && depth != 16)
                    throw new InvalidDataException($"Only 8- and 16-bit PNGs are supported, this one is {depth}-bit.");
                // 8 becomes 1 and 16 becomes 2 bytes per sample.
                bitDepth = depth / 8;
                byte colourType = data[payload + 9];
                if (data[payload + 12] != 0)
                    throw new InvalidDataException("Interlaced PNGs are not supported.");
                channels = colourType switch
                {
                    0 => 1, // greyscale
                    2 => 3, // RGB
                    4 => 2, // grey + alpha
                    6 => 4, // RGBA
                    _ => throw new InvalidDataException($"PNG colour type {colourType} is not supported."),
                };
                // Multiplied as long so that large declared sizes cannot wrap; the limit is
                // 16,777,216 pixels, for example 4096 by 4096.
                if (width <= 0 || height <= 0 || (long)width * height > MaxPixelCount)
                    throw new InvalidDataException("PNG dimensions exceed the reader's pixel limit.");
                sawHeader = true;
            }
            else if (type.SequenceEqual("IDAT"u8))
            {
                if (!sawHeader)
                    throw new InvalidDataException("Invalid PNG: IDAT appears before IHDR.");
                // Overflow-safe form of compressed + length > MaxCompressedBytes; compressed is
                // the running total of all IDAT payload lengths.
                if (compressed > MaxCompressedBytes - length)
                    throw new InvalidDataException("PNG compressed data exceeds the reader's size limit.");
                fragments.Add((payload, length));
                compressed += length;
                sawData = true;
            }
            else if (type.SequenceEqual("IEND"u8))
            {
                // IEND must follow IHDR and at least one IDAT, and its payload must be empty.
                if (!sawHeader || !sawData || length != 0)
                    throw new InvalidDataException("Invalid PNG: IEND must close a header and image data.");
                sawEnd = true;
                // Moves position past the IEND CRC so that the trailing-bytes check below can
                // compare it with the data length.
                position = payload + length + 4;
                break;
            }
            else if ((type[0] & 0x20) == 0)
                throw new InvalidDataException("PNG has an unsupported critical chunk.");
            position = payload + length + 4;
        }

        if (!sawEnd)
            throw new InvalidDataException("Invalid PNG: the mandatory IEND chunk is missing.");
        if (position != data.Length)
            throw new InvalidDataException("Invalid PNG: bytes follow the IEND chunk.");
        if (width <= 0 || height <= 0 || channels == 0)
            throw new InvalidDataException("The PNG has no usable header.");

        // One filter-type byte per row plus the row's sample bytes; for 100 by 50 RGBA at 8 bits
        // this is (100 * 4 * 1 + 1) * 50 = 20,050 bytes.
        long expectedDecoded = ((long)width * channels * bitDepth + 1) * height;
        if (expectedDecoded > MaxDecodedBytes)
            throw new InvalidDataException("PNG decompressed data exceeds the reader's size limit.");

        // Pooled arrays may be longer than requested, so every later use passes explicit lengths
        // rather than the array length.
        byte[] rented = ArrayPool<byte>.Shared.Rent((int)compressed);
        byte[] inflated = ArrayPool<byte>.Shared.Rent((int)expectedDecoded);
        try
        {
            int rentedLength = 0;
            foreach ((int offset, int length) in fragments)
            {
                data.Slice(offset, length).CopyTo(rented.AsSpan(rentedLength));
                rentedLength += length;
            }

            int decodedLength;
            using (var source = new MemoryStream(rented, 0, rentedLength, writable: false))
            using (var inflater = new ZLibStream(source, CompressionMode.Decompress))
            {
                // Fills up to the expected size; a stream that ends early returns fewer bytes
                // instead of throwing, and Unfilter then rejects the shortfall.
                decodedLength = inflater.ReadAtLeast(inflated.AsSpan(0, (int)expectedDecoded), (int)expectedDecoded, throwOnEndOfStream: false);
                // Reads past the expected size only to count the bytes; they are discarded, and
                // the running total may not exceed MaxDecodedBytes.
                DrainLimited(inflater, decodedLength, MaxDecodedBytes);
            }

            int room = Math.Max(width * height, capacity?.Invoke(width, height) ?? 0);
            // Unfilter copies into a new Bgra32 array, so nothing returned refers to the pooled
            // buffers released in finally.
            return (Unfilter(inflated, decodedLength, width, height, channels, bitDepth, room), width, height);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented);
            ArrayPool<byte>.Shared.Return(inflated);
        }
    }

    /// <summary>
    /// Consumes the rest of the stream in 512-byte pieces and throws once the running total,
    /// starting from alreadyRead, would pass limit; with alreadyRead 20,050, a further 30 bytes
    /// brings the total to 20,080, which passes only when limit is below that.
    /// </summary>
    private static void DrainLimited(Stream source, int alreadyRead, int limit)
    {
        Span<byte> buffer = stackalloc byte[512];
        int total = alreadyRead;
        while (true)
        {
            int read = source.Read(buffer);
            if (read == 0) return;
            if (read > limit - total)
                throw new InvalidDataException("PNG decompressed data exceeds the reader's size limit.");
            total += read;
        }
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// CRC-32 with an all-ones starting value and a final inversion, run over the type and then the
    /// payload as one sequence.
    /// </summary>
    private static uint Crc(ReadOnlySpan<byte> type, ReadOnlySpan<byte> payload)
        => Accumulate(Accumulate(0xFFFFFFFFu, type), payload) ^ 0xFFFFFFFFu;

    private static uint Accumulate(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (byte value in data)
            crc = CrcTable[(int)(crc ^ value) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    /// <summary>
    /// Builds one entry per byte value, each from eight shift-and-conditional-xor steps, so that
    /// Accumulate handles a whole byte per lookup.
    /// </summary>
    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < table.Length; i++)
        {
            uint value = i;
            for (int bit = 0; bit < 8; bit++)
                value = (value & 1) != 0 ? 0xEDB88320u ^ (value >> 1) : value >> 1;
            table[i] = value;
        }
        return table;
    }

    /// <summary>
    /// raw holds length meaningful bytes, laid out as height rows of one filter byte followed by
    /// rowBytes sample bytes. Rows are defiltered in place from the top because each filter reads
    /// the already defiltered row above, and the first row reads an all-zero row instead.
    /// </summary>
    private static Bgra32[] Unfilter(
        byte[] raw, int length, int width, int height, int channels, int bytesPerSample, int room)
    {
        int bytesPerPixel = channels * bytesPerSample;
        int rowBytes = width * bytesPerPixel;
        int rawRow = rowBytes + 1;
        // Extra inflated bytes after the last row are ignored; too few are rejected.
        if (length < rawRow * height)
            throw new InvalidDataException($"Truncated PNG: {length} bytes of pixel data, {rawRow * height} expected.");

        var pixels = new Bgra32[room];
        var blank = new byte[rowBytes];
        var previousRow = (Span<byte>)blank;
        for (int row = 0; row < height; row++)
        {
            int offset = row * rawRow;
            byte filter = raw[offset];
            var current = raw.AsSpan(offset + 1, rowBytes);
            // For later rows, the previous row is the preceding row's sample bytes in raw, which
            // the previous iteration has already restored.
            UnfilterRow(filter, current, row == 0 ? previousRow : raw.AsSpan(offset - rawRow + 1, rowBytes), bytesPerPixel);
            // Row r fills pixels r * width through r * width + width - 1, so entries past width *
            // height are left untouched.
            ConvertRow(current, pixels.AsSpan(row * width, width), channels, bytesPerSample);
        }
        return pixels;
    }

    private static void UnfilterRow(byte filter, Span<byte> current, ReadOnlySpan<byte> previous, int bytesPerPixel)
    {
        // For the first pixel the left and upper-left neighbours count as zero, so filters 3 and 4
        // handle the first bytesPerPixel bytes separately.
        int head = Math.Min(bytesPerPixel, current.Length);
        switch (filter)
        {
            case 0:
                break;
            case 1:
                for (int i = bytesPerPixel; i < current.Length; i++)
                    current[i] = (byte)(current[i] + current[i - bytesPerPixel]);
                break;
            case 2:
                for (int i = 0; i < current.Length; i++)
                    current[i] = (byte)(current[i] + previous[i]);
                break;
            case 3:
                for (int i = 0; i < head; i++)
                    current[i] = (byte)(current[i] + previous[i] / 2);
                for (int i = bytesPerPixel; i < current.Length; i++)
                    current[i] = (byte)(current[i] + (current[i - bytesPerPixel] + previous[i]) / 2);
                break;
            case 4:
                for (int i = 0; i < head; i++)
                    current[i] = (byte)(current[i] + previous[i]);
                for (int i = bytesPerPixel; i < current.Length; i++)
                    current[i] = (byte)(current[i] + Paeth(current[i - bytesPerPixel], previous[i], previous[i - bytesPerPixel]));
                break;
            default:
                throw new InvalidDataException($"PNG filter type {filter} is not defined.");
        }
    }

    /// <summary>Converts one defiltered row into BGRA pixels.</summary>
    private static void ConvertRow(ReadOnlySpan<byte> row, Span<Bgra32> pixels, int channels, int bytesPerSample)
    {
        // The common 8-bit RGBA and RGB rows take direct paths; the general loop below handles
        // grey, grey with alpha and 16-bit samples.
        if (bytesPerSample == 1 && channels == 4)
        {
            for (int i = 0, source = 0; i < pixels.Length; i++, source += 4)
                pixels[i] = new Bgra32(row[source + 2], row[source + 1], row[source], row[source + 3]);
            return;
        }
        if (bytesPerSample == 1 && channels == 3)
        {
            for (int i = 0, source = 0; i < pixels.Length; i++, source += 3)
                pixels[i] = new Bgra32(row[source + 2], row[source + 1], row[source], 0xFF);
            return;
        }

        int stride = channels * bytesPerSample;
        for (int i = 0; i < pixels.Length; i++)
        {
            int at = i * stride;
            // For 16-bit samples only the first byte of each sample is read; PNG stores samples
            // big-endian, so that is the most significant byte.
            int step = bytesPerSample;
            (byte red, byte green, byte blue, byte alpha) = channels switch
            {
                1 => (row[at], row[at], row[at], (byte)0xFF),
                2 => (row[at], row[at], row[at], row[at + step]),
                3 => (row[at], row[at + step], row[at + 2 * step], (byte)0xFF),
                _ => (row[at], row[at + step], row[at + 2 * step], row[at + 3 * step]),
            };
            pixels[i] = new Bgra32(blue, green, red, alpha);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static int Paeth(int left, int above, int aboveLeft)
    {
        int base0 = Magnitude(above - aboveLeft);
        int base1 = Magnitude(left - aboveLeft);
        int base2 = Magnitude(left + above - aboveLeft - aboveLeft);
        return base0 <= base1 && base0 <= base2 ? left
            : base1 <= base2 ? above
            : aboveLeft;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static int Magnitude(int value)
    {
        // Absolute value without a branch: sign is -1 for negatives and 0 otherwise, so -5 becomes
        // (-5 ^ -1) - (-1) = 4 + 1 = 5.
        int sign = value >> 31;
        return (value ^ sign) - sign;
    }
}
