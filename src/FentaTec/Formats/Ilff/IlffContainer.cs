namespace FentaTec.Formats.Ilff;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using FentaTec.Core;
using FentaTec.Core.Numerics;

/// <summary>An ILFF container: the common envelope of every IGI 2 / Stealth resource.</summary>
/// <remarks>
///   <para>Purely structural. The parser understands the header, walks the sibling chain and opens
///   nested containers, and knows the common chunk tags, but does not decode any chunk body: the
///   body of every leaf chunk is opaque to it.</para>
///   <para>A container copies nothing. Its borrowed buffer must outlive the container and every
///   container or chunk derived from it.</para>
/// </remarks>
public sealed class IlffContainer
{
    /// <summary>The size of the standard container header: magic, size, alignment, next, form type.</summary>
    public const int HeaderSize = 4 + 4 + 4 + 4 + 4;

    private IlffContainer(
        ReadOnlyMemory<byte> data,
        FourCc formType,
        int size,
        int align,
        int next,
        IReadOnlyList<IlffChunk> chunks)
    {
        this.Data = data;
        this.FormType = formType;
        this.Size = size;
        this.Align = align;
        this.Next = next;
        this.Chunks = chunks;
    }

    /// <summary>The container buffer, header included.</summary>
    public ReadOnlyMemory<byte> Data { get; }

    /// <summary>The four-character form type, for example <c>IRES</c>.</summary>
    public FourCc FormType { get; }

    /// <summary>The container's own size field, header included.</summary>
    public int Size { get; }

    /// <summary>The container alignment; always a power of two.</summary>
    public int Align { get; }

    /// <summary>The stored next-sibling offset within the parent payload; zero for a last child.</summary>
    public int Next { get; }

    /// <summary>The chunk tree's direct children. Nested containers are chunks and appear here.</summary>
    public IReadOnlyList<IlffChunk> Chunks { get; }

    /// <summary>The container's direct payload: the child chunk tree, header excluded.</summary>
    public ReadOnlyMemory<byte> Content => this.Data[HeaderSize..];

    /// <summary>A fast signature check without parsing the rest of the container.</summary>
    public static bool IsIlff(ReadOnlySpan<byte> data) =>
        data.Length >= HeaderSize && FourCc.FromBytes(data) == IlffTags.Ilff;

    /// <summary>Parses a container buffer.</summary>
    /// <exception cref="IlffFormatException">The buffer is not a valid container.</exception>
    public static IlffContainer Read(ReadOnlyMemory<byte> data)
    {
        ReadOnlySpan<byte> span = data.Span;

        if (span.Length < HeaderSize)
        {
            throw new IlffFormatException($"An ILFF container needs at least {HeaderSize} bytes, got {span.Length}.");
        }

        FourCc id = FourCc.FromBytes(span);
        if (id != IlffTags.Ilff)
        {
            throw new IlffFormatException($"Expected magic 'ILFF', found '{id}'.");
        }

        // Sizes, alignments and offsets are stored unsigned in the file. They are read unsigned
        // here too, so that one corrupt field cannot turn into a bounds check that passes by
        // accident.
        int size = ReadBoundedUInt32(span[4..], "container size");
        int align = ReadBoundedUInt32(span[8..], "container alignment");
        int next = ReadBoundedUInt32(span[12..], "container next-sibling offset");
        FourCc formType = FourCc.FromBytes(span[16..]);

        if (!IgiMath.IsPowerOfTwo(align))
        {
            throw new IlffFormatException($"Container alignment {align} is not a power of two.");
        }

        if (size < HeaderSize)
        {
            throw new IlffFormatException($"Container size {size} is smaller than the {HeaderSize}-byte header.");
        }

        // The size field is what the container occupies in its parent, so a size that points past
        // the buffer is truncated data rather than a recoverable quirk.
        if (size > span.Length)
        {
            throw new IlffFormatException($"Container claims {size} bytes but only {span.Length} are available.");
        }

        // The container is cut to its own size, so trailing bytes after it never reach the chunk
        // walk.
        ReadOnlyMemory<byte> payload = data[..size];
        IReadOnlyList<IlffChunk> chunks = ReadChunks(payload, size, align);
        return new IlffContainer(payload, formType, size, align, next, chunks);
    }

    /// <summary>Finds the first direct child with the given tag.</summary>
    public bool TryFindChunk(FourCc id, out IlffChunk chunk)
    {
        foreach (IlffChunk candidate in this.Chunks)
        {
            if (candidate.Id == id)
            {
                chunk = candidate;
                return true;
            }
        }

        chunk = default;
        return false;
    }

    /// <summary>Describes the container.</summary>
    public override string ToString() => $"ILFF {this.FormType} size={this.Size} align={this.Align} chunks={this.Chunks.Count}";

    private static ReadOnlyCollection<IlffChunk> ReadChunks(ReadOnlyMemory<byte> data, int size, int containerAlign)
    {
        List<IlffChunk> chunks = new();
        ReadOnlySpan<byte> span = data.Span;

        // Children start after the header, aligned to the container's alignment.
        int position = IgiMath.AlignUp(HeaderSize, containerAlign);

        // The walk stops once a full 16-byte chunk header no longer fits; any smaller tail is
        // ignored.
        while (position + IlffChunk.HeaderSize <= size)
        {
            FourCc id = FourCc.FromBytes(span[position..]);
            int chunkSize = ReadBoundedUInt32(span[(position + 4)..], "chunk size");
            int chunkAlign = ReadBoundedUInt32(span[(position + 8)..], "chunk alignment");
            int next = ReadBoundedUInt32(span[(position + 12)..], "chunk next-sibling offset");

            if (!IgiMath.IsPowerOfTwo(chunkAlign))
            {
                throw new IlffFormatException($"Chunk '{id}' at offset {position} has alignment {chunkAlign}, which is not a power of two.");
            }

            // A child is never aligned more strictly than its container.
            if (chunkAlign > containerAlign)
            {
                throw new IlffFormatException($"Chunk '{id}' at offset {position} has alignment {chunkAlign}, which exceeds its container's alignment {containerAlign}.");
            }

            int payloadOffset;
            int payloadSize;
            if (id == IlffTags.Ilff)
            {
                // A nested container is stored by its own total size with no alignment round-up.
                if (chunkSize < HeaderSize)
                {
                    throw new IlffFormatException($"Nested container at offset {position} claims {chunkSize} bytes, less than its own {HeaderSize}-byte header.");
                }

                // A nested container's header is 20 bytes but only 16 are skipped, so its payload
                // includes its form type.
                payloadOffset = position + IlffChunk.HeaderSize;
                // chunkSize is at least HeaderSize here, so this subtraction is never negative.
                payloadSize = chunkSize - IlffChunk.HeaderSize;
            }
            else
            {
                // For example a chunk at 40 with alignment 16 has its payload at AlignUp(56, 16) =
                // 64.
                payloadOffset = IgiMath.AlignUp(position + IlffChunk.HeaderSize, chunkAlign);
                payloadSize = chunkSize;
            }

            // Overflow-safe form of payloadOffset + payloadSize > size.
            if (payloadOffset > size || payloadSize > size - payloadOffset)
            {
                throw new IlffFormatException($"Chunk '{id}' at offset {position} claims {payloadSize} payload bytes at offset {payloadOffset}, past the container end {size}.");
            }

            // The next-sibling offset is what the walk steps by. When it is zero the chunk ends
            // with its payload.
            int strideEnd = next != 0 ? position + next : payloadOffset + payloadSize;
            if (strideEnd > size)
            {
                throw new IlffFormatException($"Chunk '{id}' at offset {position} extends to {strideEnd}, past the container end {size}.");
            }

            chunks.Add(new IlffChunk(
                id,
                chunkSize,
                chunkAlign,
                next,
                position,
                data.Slice(payloadOffset, payloadSize),
                data.Slice(position, strideEnd - position)));

            if (next == 0)
            {
                // The last child of a container whose next pointer is zero.
                break;
            }

            // Each step advances at least one chunk header, so the walk always moves forward and
            // ends.
            if (next < IlffChunk.HeaderSize)
            {
                throw new IlffFormatException($"Chunk '{id}' at offset {position} advances by only {next} bytes, which cannot hold a chunk header.");
            }

            position += next;
        }

        return new ReadOnlyCollection<IlffChunk>(chunks);
    }

    private static int ReadBoundedUInt32(ReadOnlySpan<byte> source, string what)
    {
        uint value = BinaryPrimitives.ReadUInt32LittleEndian(source);
        if (value > int.MaxValue)
        {
            throw new IlffFormatException($"The {what} {value} is too large to address.");
        }

        return (int)value;
    }
}
