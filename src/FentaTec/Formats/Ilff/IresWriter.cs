using System.Buffers.Binary;
using System.Text;
using FentaTec.Core;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ilff;

namespace FentaTec.Formats.Ilff;

/// <summary>
/// Writes the bytes of an <c>IRES</c> archive, the inverse of <see cref="IresIndex"/>.
/// </summary>
/// <remarks>
/// <para>
/// The shape is <c>FORM(IRES)</c> holding, for each entry, a <c>NAME</c> chunk followed by one payload chunk. A
/// <c>NAME</c> chunk's data is the path, NUL-terminated, and the payload chunk that follows inherits that name. Entries
/// are listed in the order given, which is the order a caller has already arranged them to sit.
/// </para>
/// <para>
/// The alignment of the payload chunks is a parameter, while every <c>NAME</c> chunk is aligned at
/// <see cref="NameAlignment"/>; a payload alignment is therefore never smaller than that.
/// </para>
/// </remarks>
public static class IresWriter
{
    /// <summary>
    /// The alignment a payload chunk gets when the caller names none.
    /// </summary>
    public const int DefaultAlignment = 4;

    /// <summary>
    /// The alignment every <c>NAME</c> chunk uses, and the smallest payload alignment this writer accepts.
    /// </summary>
    public const int NameAlignment = 4;

    /// <summary>Builds an archive from <paramref name="entries"/>, which are written as given.</summary>
    /// <param name="entries">The payloads to pack, each with the path it resolves by.</param>
    /// <param name="alignment">
    /// The alignment of every payload chunk, and of the container itself. It must be a power of two and at least
    /// <see cref="NameAlignment"/>.
    /// </param>
    /// <exception cref="IlffFormatException">
    /// <paramref name="entries"/> is empty or holds an entry without a name, or <paramref name="alignment"/> is not a
    /// power of two or is smaller than <see cref="NameAlignment"/>.
    /// </exception>
    public static byte[] Write(IReadOnlyList<Entry> entries, int alignment = DefaultAlignment)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // NAME chunks are aligned at 4, so a smaller payload alignment would give one archive two
        // different alignment floors.
        if (!IgiMath.IsPowerOfTwo(alignment) || alignment < NameAlignment)
        {
            throw new IlffFormatException(
                $"Archive alignment {alignment} must be a power of two and at least {NameAlignment}, " +
                "which is what a NAME chunk uses.");
        }

        // Lay the container out before writing it, because a chunk's size is recorded in its own header and so has to
        // be known before the byte it precedes is reached.
        var chunks = new List<(FourCc Id, int Alignment, ReadOnlyMemory<byte> Data)>(entries.Count * 2);

        foreach (Entry entry in entries)
        {
            chunks.Add((IlffTags.Name, NameAlignment, NameBytes(entry)));
            // Each entry gives exactly two chunks, its NAME and then its payload, which is the
            // pairing IresIndex expects.
            chunks.Add((PayloadTag(entry.Kind), alignment, entry.Data));
        }

        // This is checked after the loop, since only an empty entries list leaves no chunks at
        // all.
        if (chunks.Count == 0)
        {
            throw new IlffFormatException("An archive needs at least one entry; an empty container has no chunk to end the walk.");
        }

        var offsets = new int[chunks.Count];
        var dataOffsets = new int[chunks.Count];
        // The layout pass works in long with checked casts, so a size past int.MaxValue throws
        // instead of wrapping.
        long cursor = IgiMath.AlignUp(IlffContainer.HeaderSize, alignment);

        for (int i = 0; i < chunks.Count; i++)
        {
            (_, int chunkAlignment, ReadOnlyMemory<byte> data) = chunks[i];
            long at = cursor;
            // This must match the data offset IresIndex computes: the header end, rounded up to
            // the chunk's alignment.
            long dataAt = IgiMath.AlignUp(checked((int)(at + IlffChunk.HeaderSize)), chunkAlignment);

            offsets[i] = checked((int)at);
            dataOffsets[i] = checked((int)dataAt);
            // The next chunk starts after this one's data, rounded up; 9 bytes of data at offset
            // 40 with alignment 4 move the cursor to 52.
            cursor = IgiMath.AlignUp(checked((int)(dataAt + data.Length)), chunkAlignment);

            if (cursor > int.MaxValue)
            {
                throw new IlffFormatException($"The archive passes the {int.MaxValue}-byte limit its own size field can record.");
            }
        }

        // The array is zeroed when it is created, so every alignment gap in the output holds zero
        // bytes.
        var output = new byte[cursor];
        Span<byte> target = output;

        IlffTags.Ilff.WriteTo(target);
        // The container size is the whole buffer, header included, which is the bound the reader
        // checks chunks against.
        BinaryPrimitives.WriteUInt32LittleEndian(target[4..], (uint)output.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(target[8..], (uint)alignment);
        BinaryPrimitives.WriteUInt32LittleEndian(target[12..], 0); // unused
        IlffTags.Ires.WriteTo(target[16..]);

        for (int i = 0; i < chunks.Count; i++)
        {
            (FourCc id, int chunkAlignment, ReadOnlyMemory<byte> data) = chunks[i];
            bool last = i == chunks.Count - 1;
            int at = offsets[i];

            id.WriteTo(target[at..]);
            // The recorded size is the real data length, without the padding that follows it.
            BinaryPrimitives.WriteUInt32LittleEndian(target[(at + 4)..], (uint)data.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(target[(at + 8)..], (uint)chunkAlignment);

            // The next sibling of a chunk is the sibling after it, so the value is the gap between the two chunks'
            // headers. A zero here ends the walk, which is what makes only the final chunk say zero.
            int next = last ? 0 : offsets[i + 1] - at;

            BinaryPrimitives.WriteUInt32LittleEndian(target[(at + 12)..], (uint)next);

            data.Span.CopyTo(target[dataOffsets[i]..]);
        }

        return output;
    }

    private static FourCc PayloadTag(IresEntryKind kind) => kind switch
    {
        IresEntryKind.Body => IlffTags.Body,
        IresEntryKind.Path => IlffTags.Path,
        IresEntryKind.ContextString => IlffTags.Cstr,
        _ => throw new IlffFormatException($"Entry kind {kind} has no chunk tag to write it under."),
    };

    /// <summary>The name of an entry as an archive stores it: NUL-terminated.</summary>
    private static byte[] NameBytes(Entry entry)
    {
        // A missing name is rejected here, because the reader would otherwise attach the payload
        // to the previous entry's name.
        if (string.IsNullOrEmpty(entry.Name))
        {
            throw new IlffFormatException("An archive entry needs a name; the reader rejects a payload that has none.");
        }

        // The extra byte stays zero and serves as the NUL terminator. A character outside Latin-1
        // is written as a substitute byte, not rejected.
        var bytes = new byte[Encoding.Latin1.GetByteCount(entry.Name) + 1];
        Encoding.Latin1.GetBytes(entry.Name.AsSpan(), bytes);

        return bytes;
    }

    /// <summary>A payload to pack, together with the name it is registered under.</summary>
    /// <param name="Name">The resource path, as an engine would look it up.</param>
    /// <param name="Kind">Which chunk tag the payload is written under.</param>
    /// <param name="Data">The payload's bytes, exactly as they should be stored.</param>
    public readonly record struct Entry(string Name, IresEntryKind Kind, ReadOnlyMemory<byte> Data);
}
