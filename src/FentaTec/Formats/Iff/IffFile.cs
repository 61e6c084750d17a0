using System.Buffers.Binary;
using FentaTec.Core;

namespace FentaTec.Formats.Iff;

/// <summary>
/// Decodes a byte buffer in the nested-chunk container format shared by the FORM, LIST and CAT headers.
/// </summary>
/// <remarks>
/// Every chunk begins with a four-byte tag and a 32-bit big-endian size: the size counts the payload bytes after the header
/// and excludes the header itself and any trailing pad byte. Chunks are padded to an even length, so a chunk of odd size
/// is followed by one byte of padding. Group chunks (<c>FORM</c>, <c>LIST</c> and <c>CAT </c>) carry a four-character form
/// type immediately after the header, before their children begin.
/// </remarks>
public static class IffFile
{
    /// <summary>
    /// Size in bytes of a chunk header: a four-byte tag plus a four-byte big-endian size.
    /// </summary>
    public const int ChunkHeaderSize = 8;

    /// <summary>
    /// This caps recursion, so a file built as a deep chain of nested groups cannot exhaust the
    /// stack.
    /// </summary>
    private const int MaximumDepth = 32;

    /// <summary>
    /// Decodes the chunks stored in the IFF container held by <paramref name="data"/>.
    /// </summary>
    /// <remarks>
    /// Returns the top-level chunks of the container. A file that holds a single <c>FORM</c>, <c>LIST</c> or <c>CAT </c>
    /// chunk yields one group chunk; a file may also hold several sibling chunks at the top level.
    /// </remarks>
    /// <exception cref="IffFormatException">The data is not a well-formed IFF container.</exception>
    public static IReadOnlyList<IffChunk> Read(ReadOnlyMemory<byte> data)
    {
        // The whole buffer is read as one top-level range at depth zero; where it stopped
        // consuming is not needed here.
        List<IffChunk> chunks = ReadRange(data, 0, data.Length, 0, out _);
        return chunks.Count > 0 ? chunks : throw new IffFormatException("The data holds no IFF chunk.");
    }

    /// <summary>
    /// Decodes the top-level chunks and returns the first one with the provided form type, throwing
    /// <see cref="IffFormatException"/> when no such chunk exists.
    /// </summary>
    public static IffChunk ReadForm(ReadOnlyMemory<byte> data, FourCc formType)
    {
        foreach (IffChunk chunk in Read(data))
        {
            if (chunk.IsGroup && chunk.FormType == formType)
            {
                return chunk;
            }
        }

        throw new IffFormatException($"The IFF container is not of type '{formType}'.");
    }

    private static List<IffChunk> ReadRange(ReadOnlyMemory<byte> data, int offset, int end, int depth, out int consumedTo)
    {
        if (depth > MaximumDepth)
        {
            throw new IffFormatException($"IFF nesting deeper than {MaximumDepth} levels.");
        }

        var chunks = new List<IffChunk>();

        while (offset + ChunkHeaderSize <= end)
        {
            // The span is taken again on every pass, because a span cannot be kept across the
            // recursive call inside the loop.
            ReadOnlySpan<byte> span = data.Span;
            var id = FourCc.FromBytes(span.Slice(offset, 4));
            uint size = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset + 4, 4));
            int payloadStart = offset + ChunkHeaderSize;

            // The comparison is done in unsigned arithmetic, so a size above int.MaxValue is
            // caught before the cast below.
            if (size > (uint)(end - payloadStart))
            {
                // Some producers pad outer containers, so a trailing chunk may claim bytes past the logical end of the
                // container; a chunk is only rejected when it also runs past the end of the data.
                if (size > (uint)(data.Length - payloadStart))
                {
                    throw new IffFormatException($"Chunk '{id}' at {offset} claims {size} bytes, past the end of the data.");
                }

                // The range is widened to cover the oversized trailing chunk, so the loop keeps
                // going as far as that chunk reaches.
                end = payloadStart + (int)size;
            }

            int payloadLength = (int)size;
            IffChunk chunk;

            if (id == IffChunk.Form || id == IffChunk.List || id == IffChunk.Catalog)
            {
                // A group must be at least four bytes long to hold its form type; a shorter one is
                // an error.
                if (payloadLength < 4)
                {
                    throw new IffFormatException($"Group chunk '{id}' at {offset} has no form type.");
                }

                var formType = FourCc.FromBytes(span.Slice(payloadStart, 4));
                // For a group, Payload excludes the form type but still spans the children's raw
                // bytes.
                chunk = new IffChunk(id, formType, data.Slice(payloadStart + 4, payloadLength - 4));

                List<IffChunk> children = ReadRange(data, payloadStart + 4, payloadStart + payloadLength, depth + 1, out int childrenEnd);

                foreach (IffChunk child in children)
                {
                    chunk.Add(child);
                }

                // A group whose children run past its declared size is taken to end where they do.
                payloadLength = Math.Max(payloadLength, childrenEnd - payloadStart);
            }
            else
            {
                chunk = new IffChunk(id, default, data.Slice(payloadStart, payloadLength));
            }

            chunks.Add(chunk);

            // An odd length gets one pad byte: a 5-byte payload at 8 moves the next chunk to 14.
            offset = payloadStart + payloadLength + (payloadLength & 1);

            // The pad byte of a chunk at the very end may run past end, so end is raised to keep
            // consumedTo consistent.
            if (offset > end)
            {
                end = offset;
            }
        }

        // The caller uses this to find how far the children really reached, which may be past the
        // group's declared size.
        consumedTo = offset;
        return chunks;
    }
}

/// <summary>
/// Indicates that an IFF container cannot be decoded.
/// </summary>
public sealed class IffFormatException : Exception
{
    /// <summary>
    /// Initialises a new instance.
    /// </summary>
    public IffFormatException()
        : base("The data is not a well-formed IFF container.")
    {
    }

    /// <summary>
    /// Initialises a new instance with the provided message.
    /// </summary>
    public IffFormatException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Initialises a new instance with the provided message and inner exception.
    /// </summary>
    public IffFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
