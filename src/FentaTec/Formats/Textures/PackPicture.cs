using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FentaTec.Core.Graphics;

namespace FentaTec.Formats.Textures;

/// <summary>
/// The ordered frame set a pack ships: one image, an icon pair, a set of
/// letters, or a whole numbers pack.
/// </summary>
/// <remarks>
/// <para>
/// <b>File version 12.</b> The header is 48 bytes and each frame record is
/// 32. A record names the frame's payload and, optionally, a surface map,
/// followed by the logical size, advance and draw offset of the frame.
/// </para>
/// <para>
/// <b>Two frame encodings, chosen per pack.</b> Frames are either PNG
/// payloads, with the mip chain built on read when the pack asks for it,
/// or block-compressed chains that carry their own levels and an optional
/// PNG proxy. Both sit behind the same record layout; a pack's frames must
/// all use one encoding.
/// </para>
/// </remarks>
public static class PackPicture
{
    /// <summary>The current file version.</summary>
    public const uint Version = 12;

    /// <summary>Header bytes: the <see cref="TexFile.Magic"/>, version, frame count, flags, logical size, the picture grid and its cell offset.</summary>
    public const int HeaderSize = 48;

    /// <summary>Bytes per frame record: offset and length of the picture and of the surface map, then the logical size, advance and draw offset.</summary>
    public const int FrameSize = 32;

    /// <summary>Every frame is stored as a PNG payload.</summary>
    public const uint PngFlag = 1u << 0;

    /// <summary>
    /// Each PNG frame gets its mip chain built when it is read.
    /// </summary>
    public const uint MipChainFlag = 1u << 1;

    /// <summary>
    /// Each frame is a block-compressed chain behind its own 32-byte record
    /// instead of a PNG. The record layout is unchanged: the offset and
    /// length name the chain, and the surface map's name a second chain or
    /// nothing. <see cref="Write"/> sets this bit when the frames carry
    /// compressed images.
    /// </summary>
    public const uint BlockCompressedFlag = 1u << 2;

    /// <summary>Opens a block-compressed chain (<c>BCN1</c> read little-endian).</summary>
    private const uint BlockMagic = 0x314E_4342;

    /// <summary>Bytes before a chain's blocks: magic, format, width, height, levels, proxy offset, proxy length, flags.</summary>
    private const int BlockHeaderSize = 32;

    /// <summary>
    /// Whether <paramref name="data"/> opens a pack picture, by magic and
    /// by version.
    /// </summary>
    public static bool Is(ReadOnlySpan<byte> data) =>
        TexFile.IsLoopAsset(data)
        && data.Length >= HeaderSize
        && BinaryPrimitives.ReadUInt32LittleEndian(data[4..]) == Version;

    /// <summary>Encodes <paramref name="content"/>.</summary>
    /// <remarks>
    /// PNG frames store level 0 only; with mips on, <see cref="MipChainFlag"/>
    /// asks the reader to build each frame's chain. Block-compressed frames
    /// store their chains as they are.
    /// </remarks>
    public static byte[] Write(in Content content, bool buildMips = true)
    {
        IReadOnlyList<Frame> frames = content.Frames ?? throw new TextureFormatException("A pack picture needs frames.");
        if (frames.Count == 0)
        {
            throw new TextureFormatException("A pack picture needs at least one frame.");
        }

        int cells = content.GridColumns * content.GridRows;
        if (cells != content.GridCells.Length)
        {
            throw new TextureFormatException($"A {content.GridColumns}x{content.GridRows} grid needs {cells} cells, got {content.GridCells.Length}.");
        }

        byte[][] payloads = new byte[frames.Count][];
        byte[][] surfaces = new byte[frames.Count][];
        // The first frame fixes the encoding, and the check below makes every other frame match
        // it.
        bool compressed = frames[0].Compressed is not null;
        if (frames.Any(frame => (frame.Compressed is not null) != compressed))
        {
            throw new TextureFormatException("A pack picture's frames must be all block-compressed or all PNG.");
        }

        for (int index = 0; index < frames.Count; index++)
        {
            if (compressed)
            {
                payloads[index] = EncodeBlocks(frames[index].Compressed!);
                // A null entry leaves this frame's surface fields at zero, which the length sum
                // and the record loop both treat as no map.
                surfaces[index] = frames[index].CompressedSurface is { } surface ? EncodeBlocks(surface) : null!;
                continue;
            }

            TextureImage image = frames[index].Image
                ?? throw new TextureFormatException($"Frame {index} has no image.");
            payloads[index] = Encode(image);
            if (frames[index].Surface is { } map)
            {
                surfaces[index] = Encode(map);
            }
        }

        // The grid sits right after the frame table. Example: 3 frames give 48 + 3 * 32 = 144.
        int gridOffset = HeaderSize + (FrameSize * frames.Count);
        uint flags = compressed
            ? BlockCompressedFlag
            : PngFlag | (buildMips ? MipChainFlag : 0);
        // Every size is summed as a long. That way a set of frames too large for the int offsets
        // is rejected before the array is allocated.
        long total = gridOffset + cells + payloads.Sum(static payload => (long)payload.Length) + surfaces.Sum(static surface => (long)(surface?.Length ?? 0));
        if (total > int.MaxValue)
        {
            throw new TextureFormatException($"A pack picture of {total} bytes cannot be addressed by its own offsets.");
        }

        byte[] archive = new byte[total];
        Span<byte> destination = archive;
        TexFile.Magic.WriteTo(destination);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], Version);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[8..], (uint)frames.Count);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[12..], flags);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[16..], (uint)content.LogicalWidth);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[20..], (uint)content.LogicalHeight);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[24..], (uint)content.GridColumns);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[28..], (uint)content.GridRows);
        // With no cells, the grid offset is written as zero. The reader only looks at this offset
        // when the grid has cells, so zero here means no grid.
        BinaryPrimitives.WriteUInt32LittleEndian(destination[32..], cells == 0 ? 0 : (uint)gridOffset);
        content.GridCells.Span.CopyTo(destination[gridOffset..]);

        // Payloads start after the grid cells, and each surface map is placed immediately after
        // its own picture.
        int offset = gridOffset + cells;
        for (int index = 0; index < frames.Count; index++)
        {
            Frame frame = frames[index];
            Span<byte> record = destination.Slice(HeaderSize + (index * FrameSize), FrameSize);
            BinaryPrimitives.WriteUInt32LittleEndian(record, (uint)offset);
            BinaryPrimitives.WriteUInt32LittleEndian(record[4..], (uint)payloads[index].Length);
            BinaryPrimitives.WriteUInt16LittleEndian(record[16..], Checked(frame.LogicalWidth, "logical width"));
            BinaryPrimitives.WriteUInt16LittleEndian(record[18..], Checked(frame.LogicalHeight, "logical height"));
            BinaryPrimitives.WriteUInt16LittleEndian(record[20..], Checked(frame.Advance, "advance"));
            // Draw offsets are written as signed 16-bit values, matching the signed reads in the
            // frame readers.
            BinaryPrimitives.WriteInt16LittleEndian(record[22..], (short)frame.OffsetX);
            BinaryPrimitives.WriteInt16LittleEndian(record[24..], (short)frame.OffsetY);
            payloads[index].CopyTo(destination[offset..]);
            offset += payloads[index].Length;
            // The archive starts zero-filled, so a frame without a map keeps zero in its surface
            // offset and length. Readers take offset zero to mean no map.
            if (surfaces[index] is { } map)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(record[8..], (uint)offset);
                BinaryPrimitives.WriteUInt32LittleEndian(record[12..], (uint)map.Length);
                map.CopyTo(destination[offset..]);
                offset += map.Length;
            }
        }
        return archive;
    }

    /// <summary>Parses <paramref name="data"/> in full.</summary>
    /// <remarks>
    /// The input is a <see cref="ReadOnlyMemory{T}"/> so that block-compressed
    /// frames and the grid cells can refer to it without a copy.
    /// </remarks>
    public static Content Read(ReadOnlyMemory<byte> data)
    {
        ReadOnlySpan<byte> span = data.Span;
        if (!Is(span))
        {
            throw new TextureFormatException($"Not a version {Version} pack picture.");
        }

        int frameCount = ReadBounded(span[8..], "frame count");
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(span[12..]);
        int width = ReadBounded(span[16..], "logical width");
        int height = ReadBounded(span[20..], "logical height");
        int columns = ReadBounded(span[24..], "grid columns");
        int rows = ReadBounded(span[28..], "grid rows");
        int gridOffset = ReadBounded(span[32..], "grid cell offset");
        // Zero frames is rejected only after the header fields have passed their own range checks.
        if (frameCount == 0)
        {
            throw new TextureFormatException("A pack picture holds no frames.");
        }

        // The frame table is bounded before it is reserved, so a short file
        // cannot decide how many records to allocate.
        long recordsEnd = (long)HeaderSize + ((long)frameCount * FrameSize);
        if (recordsEnd > span.Length)
        {
            throw new TextureFormatException($"A {frameCount}-frame pack picture needs {recordsEnd} header bytes, which the {span.Length}-byte file does not hold.");
        }

        long cells = (long)columns * rows;
        if (cells > 0)
        {
            // One byte a cell, inside the file.
            if (gridOffset <= 0 || gridOffset + cells > span.Length)
            {
                throw new TextureFormatException($"A {columns}x{rows} grid at offset {gridOffset} does not fit in {span.Length} bytes.");
            }
        }

        Frame[] frames = new Frame[frameCount];
        bool buildMips = (flags & MipChainFlag) != 0u;
        for (int i = 0; i < frameCount; i++)
        {
            ReadOnlySpan<byte> record = span.Slice(HeaderSize + (i * FrameSize), FrameSize);
            // The block-compressed bit is tested first, so it decides the encoding even when the
            // PNG bit is also set.
            frames[i] = (flags & BlockCompressedFlag) != 0u
                ? ReadCompressedFrame(data, record, i)
                : ReadFrame(span, record, i, buildMips, flags);
        }

        // The cast is safe to make because the check above kept gridOffset plus cells within the
        // file's length. The grid slice shares the caller's memory rather than copying it.
        return new Content(frames, width, height, columns, rows, cells == 0 ? default : data.Slice(gridOffset, (int)cells));
    }

    /// <summary>
    /// Parses only the first frame from <paramref name="data"/>.
    /// </summary>
    public static Frame ReadFirstFrame(ReadOnlySpan<byte> data, bool buildMips = true)
    {
        if (!Is(data))
        {
            throw new TextureFormatException($"Not a version {Version} pack picture.");
        }

        int frameCount = ReadBounded(data[8..], "frame count");
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(data[12..]);
        if (frameCount == 0)
        {
            throw new TextureFormatException("A pack picture holds no frames.");
        }

        // Only the first record is checked against the file length here, not the whole frame
        // table, because only frame 0 is read.
        if (HeaderSize + FrameSize > data.Length)
        {
            throw new TextureFormatException("A pack picture's first frame record runs past the end of the file.");
        }

        // A compressed frame keeps slices of its source, so it goes through
        // the memory-taking overload on a copy.
        if ((flags & BlockCompressedFlag) != 0u)
        {
            // A compressed frame keeps slices of its input, and a span cannot outlive this call.
            // Copying to an array gives those slices memory that stays alive.
            return ReadFirstFrame((ReadOnlyMemory<byte>)data.ToArray(), buildMips);
        }

        // A chain is built only when both the caller and the pack's flag ask for it.
        return ReadFrame(data, data.Slice(HeaderSize, FrameSize), 0, buildMips && (flags & MipChainFlag) != 0u, flags);
    }

    /// <summary>
    /// Memory overload, which lets a block-compressed frame keep slices of
    /// its source.
    /// </summary>
    public static Frame ReadFirstFrame(ReadOnlyMemory<byte> data, bool buildMips = true)
    {
        ReadOnlySpan<byte> span = data.Span;
        if (!Is(span))
        {
            throw new TextureFormatException($"Not a version {Version} pack picture.");
        }

        int frameCount = ReadBounded(span[8..], "frame count");
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(span[12..]);
        if (frameCount == 0)
        {
            throw new TextureFormatException("A pack picture holds no frames.");
        }

        if (HeaderSize + FrameSize > span.Length)
        {
            throw new TextureFormatException("A pack picture's first frame record runs past the end of the file.");
        }

        ReadOnlySpan<byte> record = span.Slice(HeaderSize, FrameSize);
        return (flags & BlockCompressedFlag) == 0u
            ? ReadFrame(span, record, 0, buildMips && (flags & MipChainFlag) != 0u, flags)
            : ReadCompressedFrame(data, record, 0);
    }

    private static Frame ReadCompressedFrame(ReadOnlyMemory<byte> data, ReadOnlySpan<byte> record, int frame)
    {
        CompressedTextureImage image = ReadBlocks(data, record, frame, "picture", withProxy: true)
            ?? throw new TextureFormatException($"Frame {frame} has no picture.");
        // A surface offset of zero means the frame has no surface map.
        CompressedTextureImage? surface = BinaryPrimitives.ReadUInt32LittleEndian(record[8..]) == 0u
            ? null
            : ReadBlocks(data, record[8..], frame, "surface map", withProxy: false);
        // When there is no proxy, the frame's picture is decoded from the blocks so that Image is
        // always filled in.
        return new Frame(
            image.Proxy ?? image.Decode(),
            BinaryPrimitives.ReadUInt16LittleEndian(record[16..]),
            BinaryPrimitives.ReadUInt16LittleEndian(record[18..]),
            BinaryPrimitives.ReadUInt16LittleEndian(record[20..]),
            BinaryPrimitives.ReadInt16LittleEndian(record[22..]),
            BinaryPrimitives.ReadInt16LittleEndian(record[24..]),
            Compressed: image,
            CompressedSurface: surface);
    }

    /// <summary>Parses the span that <see cref="EncodeBlocks"/> produced.</summary>
    private static CompressedTextureImage ReadBlocks(ReadOnlyMemory<byte> data, ReadOnlySpan<byte> record, int frame, string what, bool withProxy)
    {
        int offset = ReadBounded(record, $"frame {what} offset");
        int length = ReadBounded(record[4..], $"frame {what} length");
        // A chain payload must at least hold its 32-byte header before any field of it is read.
        if (offset < 0 || length < BlockHeaderSize || (long)offset + length > data.Length)
        {
            throw new TextureFormatException($"Frame {frame}'s {what} needs {length} bytes at offset {offset}, past the {data.Length}-byte file.");
        }

        ReadOnlyMemory<byte> payload = data.Slice(offset, length);
        ReadOnlySpan<byte> span = payload.Span;
        if (BinaryPrimitives.ReadUInt32LittleEndian(span) != BlockMagic)
        {
            throw new TextureFormatException($"Frame {frame}'s {what} is not a block-compressed chain.");
        }

        BlockFormat format = (BlockFormat)(int)BinaryPrimitives.ReadUInt32LittleEndian(span[4..]);
        if (format is not (BlockFormat.Bc1 or BlockFormat.Bc7))
        {
            throw new TextureFormatException($"Frame {frame}'s {what} names unknown block format {(int)format}.");
        }

        int width = ReadBounded(span[8..], $"frame {what} width");
        int height = ReadBounded(span[12..], $"frame {what} height");
        int levels = ReadBounded(span[16..], $"frame {what} levels");
        int proxyOffset = ReadBounded(span[20..], $"frame {what} proxy offset");
        int proxyLength = ReadBounded(span[24..], $"frame {what} proxy length");
        int flags = (int)BinaryPrimitives.ReadUInt32LittleEndian(span[28..]);
        // A chain cannot hold more levels than a full chain down to 1x1 for this size, and no
        // dimension or level count may be zero.
        if (width == 0 || height == 0 || levels == 0 || levels > MipChainBuilder.LevelCount(width, height))
        {
            throw new TextureFormatException($"Frame {frame}'s {what} describes an impossible {width}x{height} chain of {levels}.");
        }

        long needed = BlockCompression.ChainBytes(format, width, height, levels);
        // A payload may hold more than its blocks, because the proxy PNG follows them. Only too
        // few bytes is rejected.
        if (BlockHeaderSize + needed > length)
        {
            throw new TextureFormatException($"Frame {frame}'s {what} needs {needed} bytes of blocks, the payload holds {length - BlockHeaderSize}.");
        }

        TextureImage? proxy = null;
        if (withProxy && proxyLength > 0)
        {
            // proxyOffset is measured from the payload start, so it is bounded by the payload
            // length rather than by the file.
            if ((long)proxyOffset + proxyLength > length)
            {
                throw new TextureFormatException($"Frame {frame}'s proxy runs past its payload.");
            }

            (Bgra32[] pixels, int proxyWidth, int proxyHeight) = PngReader.Read(span.Slice(proxyOffset, proxyLength));
            proxy = TextureImage.FromPixels(proxyWidth, proxyHeight, pixels);
        }

        return new CompressedTextureImage(
            format,
            width,
            height,
            levels,
            payload.Slice(BlockHeaderSize, (int)needed),
            (flags & 1) != 0,
            proxy);
    }

    /// <summary>
    /// A <see cref="BlockFormat"/> chain as a payload: the header, the
    /// blocks, then the proxy PNG if there is one.
    /// </summary>
    /// <remarks>
    /// The low bit of the header's flags marks a cutout.
    /// </remarks>
    private static byte[] EncodeBlocks(CompressedTextureImage image)
    {
        byte[]? proxy = image.Proxy is { } source ? Encode(source) : null;
        int levels = image.Levels.Length;
        // Here levels holds the byte length of the level data, not the level count; the count is
        // written from MipLevels. The payload is therefore 32 header bytes, then the level bytes,
        // then the proxy PNG.
        byte[] archive = new byte[BlockHeaderSize + levels + (proxy?.Length ?? 0)];
        Span<byte> destination = archive;
        BinaryPrimitives.WriteUInt32LittleEndian(destination, BlockMagic);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], (uint)image.Format);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[8..], (uint)image.Width);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[12..], (uint)image.Height);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[16..], (uint)image.MipLevels);
        // The proxy offset is relative to the start of this payload, not the file. Example: with
        // 512 level bytes the proxy starts at 32 + 512 = 544. A value of zero means there is no
        // proxy.
        BinaryPrimitives.WriteUInt32LittleEndian(destination[20..], proxy is null ? 0u : (uint)BlockHeaderSize + (uint)levels);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[24..], (uint)(proxy?.Length ?? 0));
        BinaryPrimitives.WriteUInt32LittleEndian(destination[28..], image.IsCutout ? 1u : 0u);
        image.Levels.Span.CopyTo(destination[BlockHeaderSize..]);
        proxy?.CopyTo(destination[(BlockHeaderSize + levels)..]);
        return archive;
    }

    private static Frame ReadFrame(ReadOnlySpan<byte> span, ReadOnlySpan<byte> record, int i, bool mips, uint flags)
    {
        // A pack without the block-compressed bit must carry the PNG bit, since no third encoding
        // exists.
        if ((flags & PngFlag) == 0u)
        {
            throw new TextureFormatException("A pack picture with no PNG flag has no other encoding defined.");
        }

        TextureImage image = Decode(span, record, i, "picture", mips);
        TextureImage? surface = BinaryPrimitives.ReadUInt32LittleEndian(record[8..]) == 0u
            ? null
            : Decode(span, record[8..], i, "surface map", withChainRoom: false);
        // The mip chain is built here, after decoding, because PNG payloads store level 0 only.
        return new Frame(
            mips ? image.WithMipChain() : image,
            BinaryPrimitives.ReadUInt16LittleEndian(record[16..]),
            BinaryPrimitives.ReadUInt16LittleEndian(record[18..]),
            BinaryPrimitives.ReadUInt16LittleEndian(record[20..]),
            BinaryPrimitives.ReadInt16LittleEndian(record[22..]),
            BinaryPrimitives.ReadInt16LittleEndian(record[24..]),
            surface);
    }

    private static byte[] Encode(TextureImage image)
    {
        using MemoryStream stream = new();
        // The PNG holds level 0 only.
        PngWriter.Write(stream, image.GetLevel(0), image.Width, image.Height);
        return stream.ToArray();
    }

    private static TextureImage Decode(ReadOnlySpan<byte> span, ReadOnlySpan<byte> record, int frame, string what, bool withChainRoom)
    {
        int offset = ReadBounded(record, $"frame {what} offset");
        int length = ReadBounded(record[4..], $"frame {what} length");
        if (offset < 0 || length < 0 || (long)offset + length > span.Length)
        {
            throw new TextureFormatException($"Frame {frame}'s {what} needs {length} bytes at offset {offset}, past the {span.Length}-byte file.");
        }

        (Bgra32[] pixels, int width, int height) = PngReader.Read(
            span.Slice(offset, length),
            withChainRoom ? (Func<int, int, int>)MipChainBuilder.ChainLength : null);
        return TextureImage.FromPixels(width, height, pixels);
    }

    /// <summary>A 16-bit wire field, with a message rather than a cast when the value does not fit it.</summary>
    private static ushort Checked(int value, string what)
    {
        // Casting to uint makes negative values fail as well. Example: -1 becomes 4294967295,
        // which is over 65535.
        if ((uint)value > ushort.MaxValue)
        {
            throw new TextureFormatException($"A frame's {what} of {value} does not fit the field that records it.");
        }

        return (ushort)value;
    }

    private static int ReadBounded(ReadOnlySpan<byte> source, string what)
    {
        // Values above int.MaxValue are rejected, so every offset, length and count read through
        // here fits a non-negative int.
        uint value = BinaryPrimitives.ReadUInt32LittleEndian(source);
        if (value > int.MaxValue)
        {
            throw new TextureFormatException($"The {what} {value} is too large to address.");
        }

        return (int)value;
    }

    /// <summary>One frame: the picture and its optional surface map, with the logical size, advance and draw offset, plus the block-compressed chains when the pack stores those.</summary>
    public readonly record struct Frame(TextureImage Image, int LogicalWidth, int LogicalHeight, int Advance = 0, int OffsetX = 0, int OffsetY = 0, TextureImage? Surface = null, CompressedTextureImage? Compressed = null, CompressedTextureImage? CompressedSurface = null);

    /// <summary>A pack's frames and its picture grid.</summary>
    public readonly record struct Content(
        IReadOnlyList<Frame> Frames,
        int LogicalWidth,
        int LogicalHeight,
        int GridColumns,
        int GridRows,
        ReadOnlyMemory<byte> GridCells);
}
