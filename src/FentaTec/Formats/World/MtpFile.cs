using System.Buffers.Binary;
using System.Collections.ObjectModel;
using FentaTec.Core;
using FentaTec.Core.Numerics;

namespace FentaTec.Formats.World;

/// <summary>A parsed MTP pack, a sequence of chunks in a FORM envelope.</summary>
/// <remarks>
/// The envelope is a thirty-two bit big-endian reading of the classic IFF structure. Parsing never
/// copies a payload, see <see cref="MtpChunk.Payload" />, so every chunk is a view over one shared
/// buffer.
/// </remarks>
public sealed class MtpFile
{
    /// <summary>The size in bytes of the FORM header, the magic, the size, and the form type.</summary>
    public const int HeaderSize = 4 + 4 + 4;

    /// <summary>The size in bytes of a chunk header, its four-character code and its size.</summary>
    public const int ChunkHeaderSize = 4 + 4;

    /// <summary>
    /// Keyed by the raw tag value, and filled first-wins so a repeated tag resolves to the earlier
    /// chunk.
    /// </summary>
    private readonly Dictionary<uint, MtpChunk> _byTag;

    /// <summary>
    /// The chunk list is built before this runs, so the lookup reflects exactly the chunks the walk
    /// accepted.
    /// </summary>
    private MtpFile(ReadOnlyMemory<byte> data, FourCc formType, int size, IReadOnlyList<MtpChunk> chunks)
    {
        Data = data;
        FormType = formType;
        Size = size;
        Chunks = chunks;

        _byTag = new Dictionary<uint, MtpChunk>();
        foreach (MtpChunk chunk in chunks)
        {
            // The first chunk wins if a tag is ever repeated.
            _byTag.TryAdd(chunk.Id.Value, chunk);
        }
    }

    /// <summary>Gets the whole file, header included, trailing junk already excluded.</summary>
    public ReadOnlyMemory<byte> Data { get; }

    /// <summary>Gets the form type word, conventionally <c>MTP</c>.</summary>
    public FourCc FormType { get; }

    /// <summary>Gets the size the header claims, which does not include the eight header bytes.</summary>
    public int Size { get; }

    /// <summary>Gets the chunks in file order.</summary>
    public IReadOnlyList<MtpChunk> Chunks { get; }

    /// <summary>Reports whether a buffer begins with a FORM envelope.</summary>
    /// <remarks>
    /// This checks the magic alone and does not claim the buffer is an MTP pack.
    /// </remarks>
    public static bool IsForm(ReadOnlySpan<byte> data)
    {
        // A buffer shorter than the full twelve-byte header is rejected even if its first four
        // bytes read FORM.
        return data.Length >= HeaderSize && FourCc.FromBytes(data) == MtpTags.Form;
    }

    /// <summary>Parses a pack.</summary>
    /// <param name="data">The whole file, trailing zero-padding allowed.</param>
    /// <exception cref="PackFormatException">
    /// The buffer is not a FORM envelope, its size runs past the data, or a chunk overruns the file.
    /// </exception>
    public static MtpFile Read(ReadOnlyMemory<byte> data)
    {
        ReadOnlySpan<byte> span = data.Span;
        if (span.Length < HeaderSize)
        {
            throw new PackFormatException(
                $"An MTP pack needs at least {HeaderSize} bytes, got {span.Length}.");
        }

        FourCc magic = FourCc.FromBytes(span);
        if (magic != MtpTags.Form)
        {
            throw new PackFormatException($"Expected magic 'FORM', found '{magic}'.");
        }

        // The size is big-endian here, unlike the little-endian reads inside the chunks.
        uint rawSize = BinaryPrimitives.ReadUInt32BigEndian(span[4..]);
        // Sizes above int.MaxValue are refused so the cast to int below cannot turn negative.
        if (rawSize > int.MaxValue)
        {
            throw new PackFormatException($"The FORM size {rawSize} is too large to address.");
        }

        int size = (int)rawSize;
        // The end is computed in long, since eight plus a size near int.MaxValue would overflow an
        // int.
        long end = 8L + size;
        if (end > span.Length)
        {
            throw new PackFormatException(
                $"The FORM claims {end} bytes but only {span.Length} are available.");
        }

        FourCc formType = FourCc.FromBytes(span[8..]);
        if (formType != MtpTags.Mtp)
        {
            throw new PackFormatException($"Expected form type 'MTP ', found '{formType}'.");
        }

        // Trimming to the claimed end keeps trailing padding out of the chunk walk, which
        // otherwise reads to the end of the buffer.
        ReadOnlyMemory<byte> file = data[..(int)end];
        return new MtpFile(file, formType, size, ReadChunks(file));
    }

    /// <summary>Finds a chunk by its four-character code.</summary>
    /// <param name="id">The code to find, such as <see cref="MtpTags.InstanceNames" />.</param>
    /// <param name="chunk">The chunk when found.</param>
    public bool TryFindChunk(FourCc id, out MtpChunk chunk)
    {
        return _byTag.TryGetValue(id.Value, out chunk);
    }

    /// <summary>Finds a chunk by its four-character code.</summary>
    /// <exception cref="PackFormatException">No chunk carries that code.</exception>
    public MtpChunk GetChunk(FourCc id)
    {
        if (!TryFindChunk(id, out MtpChunk chunk))
        {
            throw new PackFormatException($"The pack has no '{id}' chunk.");
        }

        return chunk;
    }

    /// <inheritdoc />
    public override string ToString() => $"MTP pack, {Chunks.Count} chunks, {Data.Length} bytes";

    /// <summary>
    /// Walks chunks from just after the form type; each payload is a slice of the shared buffer,
    /// never a copy.
    /// </summary>
    private static ReadOnlyCollection<MtpChunk> ReadChunks(ReadOnlyMemory<byte> data)
    {
        var chunks = new List<MtpChunk>();
        ReadOnlySpan<byte> span = data.Span;

        int position = HeaderSize;
        // Fewer than eight bytes left cannot hold a chunk header, so a short tail ends the walk
        // instead of failing.
        while (position + ChunkHeaderSize <= span.Length)
        {
            FourCc id = FourCc.FromBytes(span[position..]);
            uint rawSize = BinaryPrimitives.ReadUInt32BigEndian(span[(position + 4)..]);
            if (rawSize > int.MaxValue)
            {
                throw new PackFormatException(
                    $"Chunk '{id}' at offset {position} declares {rawSize} bytes, too large to address.");
            }

            int size = (int)rawSize;
            int payloadStart = position + ChunkHeaderSize;

            // Only the payload is bounds-checked; the padding after the final chunk may be missing.
            if (size > span.Length - payloadStart)
            {
                throw new PackFormatException(
                    $"Chunk '{id}' at offset {position} claims {size} payload bytes, past the pack end {span.Length}.");
            }

            chunks.Add(new MtpChunk(id, position, data.Slice(payloadStart, size)));
            // Payloads are padded to four bytes, so a five-byte payload advances the position by
            // eight bytes plus its header.
            position = payloadStart + IgiMath.AlignUp(size, 4);
        }

        return new ReadOnlyCollection<MtpChunk>(chunks);
    }
}
