using System.Buffers.Binary;
using System.Text;
using FentaTec.Core;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ilff;

namespace FentaTec.Formats.Ilff;

/// <summary>
/// The <c>IRES</c> archive tree, named by where each payload sits rather than by the chunk that holds it.
/// </summary>
/// <remarks>
/// <para>
/// An archive is a flat run of children: a <c>NAME</c> chunk that carries a path followed by one payload chunk, and then
/// the same again for the next entry. The payload is a <c>BODY</c> (a mesh or a skeleton), a <c>PATH</c> (a world graph)
/// or a <c>CSTR</c> (a context string).
/// </para>
/// <para>
/// That shape is why <see cref="IffFile"/> is not enough: the name and the payload are siblings, so a chunk whose own
/// name is consumed as part of an entry would be read twice if it were also surfaced as an entry of its own. This index
/// therefore walks the container itself, takes each payload as an entry on its own, and attaches the path a preceding
/// <c>NAME</c> chunk gave it. The walk returns only named payloads, which is what a consumer that resolves assets by
/// name wants.
/// </para>
/// <para>
/// The payloads themselves are never read here, only their location. Walking an archive is therefore cheap no matter how
/// large it is, and the bytes are cut out of the underlying stream afterwards, once, at the one entry that is wanted.
/// </para>
/// </remarks>
public static class IresIndex
{
    /// <summary>
    /// A generous bound for a resource path, which an engine treats as a string inside a one-kilobyte buffer. A real
    /// <c>NAME</c> chunk is a handful of bytes; this only stops a corrupt length from being trusted as an allocation.
    /// </summary>
    private const int MaxNameBytes = 4096;

    /// <summary>
    /// Reads the named entries of the <c>IRES</c> container that <paramref name="stream"/> holds from its start.
    /// </summary>
    /// <remarks>
    /// Payloads are skipped rather than read, so the stream needs only to be seekable; it is left positioned wherever the
    /// walk ended. Names are tracked as they are walked, and a payload repeats whichever name its entry ran in with.
    /// </remarks>
    /// <exception cref="IlffFormatException">
    /// The stream does not hold an <c>IRES</c> container, a chunk or alignment is impossible, a chunk runs past the
    /// container, or a payload that should be named has no preceding <c>NAME</c> chunk.
    /// </exception>
    public static IReadOnlyList<Located> Read(Stream stream)
    {
        // Seeking is required, because each payload is skipped by setting the position rather than
        // by reading past its bytes.
        ArgumentNullException.ThrowIfNull(stream);

        if (!stream.CanSeek)
        {
            throw new IlffFormatException("Indexing an archive needs a seekable stream; the payloads are skipped, not read.");
        }

        // The walk always starts at byte zero, whatever position the caller left the stream at.
        stream.Position = 0;

        Span<byte> header = stackalloc byte[IlffContainer.HeaderSize];
        stream.ReadExactly(header);

        if (FourCc.FromBytes(header) != IlffTags.Ilff)
        {
            throw new IlffFormatException($"Expected magic 'ILFF', found '{FourCc.FromBytes(header)}'.");
        }

        // Both fields are read as unsigned and rejected above int.MaxValue, so a corrupt header
        // cannot turn into a negative offset or size.
        int containerSize = ReadBounded(header[4..], "container size");
        int containerAlignment = ReadBounded(header[8..], "container alignment");

        if (FourCc.FromBytes(header[16..]) != IlffTags.Ires)
        {
            throw new IlffFormatException($"Expected an IRES archive, found form type '{FourCc.FromBytes(header[16..])}'.");
        }

        // AlignUp is only meaningful for a power of two, so a bad alignment is rejected before it
        // is first used.
        if (!IgiMath.IsPowerOfTwo(containerAlignment))
        {
            throw new IlffFormatException($"Container alignment {containerAlignment} is not a power of two.");
        }

        var entries = new List<Located>();
        Span<byte> chunkHeader = stackalloc byte[IlffChunk.HeaderSize];
        // One buffer serves every NAME chunk, so a long archive does not allocate a fresh array
        // per entry.
        byte[] nameBuffer = new byte[MaxNameBytes];
        // A payload takes the most recent NAME; two payloads after one NAME both register under
        // that same path.
        string? currentName = null;

        // The first chunk sits after the form header, rounded up to the container alignment; with
        // a header of 20 bytes and alignment 16 it starts at 32.
        int offset = IgiMath.AlignUp(IlffContainer.HeaderSize, containerAlignment);

        // A tail shorter than a chunk header cannot hold a chunk, so the walk ends there without
        // an error.
        while (offset + IlffChunk.HeaderSize <= containerSize)
        {
            stream.Position = offset;
            stream.ReadExactly(chunkHeader);

            FourCc id = FourCc.FromBytes(chunkHeader);
            int chunkSize = ReadBounded(chunkHeader[4..], "chunk size");
            int alignment = ReadBounded(chunkHeader[8..], "chunk alignment");
            int next = ReadBounded(chunkHeader[12..], "chunk next-sibling offset");

            if (!IgiMath.IsPowerOfTwo(alignment))
            {
                throw new IlffFormatException($"Chunk '{id}' at offset {offset} has alignment {alignment}, which is not a power of two.");
            }

            if (id == IlffTags.Ilff)
            {
                // A container holding a container is not something this archive writes, and walking one would mean
                // recursing into the form header a second time for no archive anyone has been shown to contain.
                throw new IlffFormatException($"The archive nests a container at offset {offset}, which this index does not walk.");
            }

            // The data starts after the chunk header, padded to the chunk's own alignment rather
            // than the container's.
            int dataOffset = IgiMath.AlignUp(offset + IlffChunk.HeaderSize, alignment);

            // The size is compared against the room left, not added to the offset, so a huge size
            // cannot overflow the sum.
            if (dataOffset > containerSize || chunkSize > containerSize - dataOffset)
            {
                throw new IlffFormatException($"Chunk '{id}' at offset {offset} claims {chunkSize} bytes at offset {dataOffset}, past the container end {containerSize}.");
            }

            if (id == IlffTags.Name)
            {
                currentName = ResourcePath.Normalize(ReadName(stream, dataOffset, chunkSize, nameBuffer));
            }
            else if (TryKind(id, out IresEntryKind kind))
            {
                if (currentName is null)
                {
                    throw new IlffFormatException($"Chunk '{id}' at offset {offset} appears before any NAME chunk.");
                }

                entries.Add(new Located(currentName, kind, dataOffset, chunkSize));
            }

            // A zero next-sibling offset marks the last chunk, even when container bytes remain
            // after it.
            if (next == 0)
            {
                break;
            }

            // Any step shorter than a header would land back inside this chunk, and a step of zero
            // is already handled above, so this guard also keeps the loop moving forward.
            if (next < IlffChunk.HeaderSize)
            {
                throw new IlffFormatException($"Chunk '{id}' at offset {offset} advances by only {next} bytes, which cannot hold a chunk header.");
            }

            offset += next;
        }

        return entries;
    }

    private static bool TryKind(FourCc id, out IresEntryKind kind)
    {
        if (id == IlffTags.Body) { kind = IresEntryKind.Body; return true; }
        if (id == IlffTags.Path) { kind = IresEntryKind.Path; return true; }
        if (id == IlffTags.Cstr) { kind = IresEntryKind.ContextString; return true; }
        // The out value is unused when false is returned; Body is only a placeholder for the out
        // parameter.
        kind = IresEntryKind.Body;
        return false;
    }

    /// <summary>Cuts a <c>NAME</c> chunk's NUL-terminated name out of the stream.</summary>
    private static string ReadName(Stream stream, int offset, int length, byte[] buffer)
    {
        // A name longer than the buffer is cut to its first 4096 bytes rather than rejected.
        int read = Math.Min(length, buffer.Length);
        stream.Position = offset;
        stream.ReadExactly(buffer, 0, read);

        int terminator = Array.IndexOf(buffer, (byte)0, 0, read);
        // Without a NUL, every byte that was read becomes the name. Latin-1 maps each byte to one
        // char, so no byte sequence can fail to decode.
        return Encoding.Latin1.GetString(buffer, 0, terminator < 0 ? read : terminator);
    }

    private static int ReadBounded(ReadOnlySpan<byte> source, string what)
    {
        uint value = BinaryPrimitives.ReadUInt32LittleEndian(source);

        if (value > int.MaxValue)
        {
            throw new IlffFormatException($"The {what} {value} is too large to address.");
        }

        return (int)value;
    }

    /// <summary>One payload of an archive, located but not yet read.</summary>
    /// <param name="Name">The path the payload is registered under, normalised.</param>
    /// <param name="Kind">The payload's kind, taken from its chunk tag.</param>
    /// <param name="Offset">Where the payload's bytes start in the container.</param>
    /// <param name="Length">The payload's length in bytes.</param>
    public readonly record struct Located(string Name, IresEntryKind Kind, long Offset, int Length);
}
