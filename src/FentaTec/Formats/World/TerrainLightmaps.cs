using System.Buffers.Binary;
using System.Collections.ObjectModel;

namespace FentaTec.Formats.World;

/// <summary>
/// The arrays of 8-bit lightmap texels each count-framed block ends in.
/// </summary>
/// <remarks>
/// The tail is a run of pages, each a 32-bit side length followed by that length squared in
/// texels. A zero length stands for an empty page.
/// </remarks>
public sealed class TerrainLightmaps
{
    private readonly ReadOnlyMemory<byte> _data;
    private readonly int[] _offsets;

    private TerrainLightmaps(
        IReadOnlyList<TerrainLightmapPage> pages, int[] offsets,
        ReadOnlyMemory<byte> data, int consumed, int length)
    {
        _data = data;
        _offsets = offsets;
        Pages = pages;
        BytesConsumed = consumed;
        Length = length;
    }

    /// <summary>The pages in the order the block names them.</summary>
    public IReadOnlyList<TerrainLightmapPage> Pages { get; }

    /// <summary>How many bytes the walk took.</summary>
    public int BytesConsumed { get; }

    /// <summary>The tail's length in bytes.</summary>
    public int Length { get; }

    /// <summary>Whether the walk ended exactly on the tail's last byte.</summary>
    public bool IsExact => BytesConsumed == Length;

    /// <summary>How many pages hold texels.</summary>
    public int OccupiedCount
    {
        get
        {
            int count = 0;
            foreach (var page in Pages) if (!page.IsEmpty) count++;
            return count;
        }
    }

    /// <summary>
    /// Reads a tail, stopping at the first frame whose side is above 65535 or whose texels run
    /// past the end.
    /// </summary>
    public static TerrainLightmaps Read(ReadOnlyMemory<byte> data)
    {
        var pages = new List<TerrainLightmapPage>();
        var offsets = new List<int>();
        int at = 0;
        while (data.Length - at >= 4)
        {
            // Each page frame opens with its side length, and the texels that follow take that
            // length squared in bytes.
            uint length = BinaryPrimitives.ReadUInt32LittleEndian(data.Span[at..]);
            at += 4;
            if (length == 0)
            {
                // An empty page keeps its place in the list, so page numbers stay aligned with the
                // frames.
                pages.Add(default);
                offsets.Add(-1);
                continue;
            }
            if (length > 65535) break;

            // The product is computed as a long because 65535² overflows an int.
            long bytes = (long)length * length;
            if (bytes > data.Length - at)
            {
                // The length word is stepped back over so that BytesConsumed ends before the frame
                // that does not fit.
                at -= 4;
                break;
            }
            pages.Add(new(checked((int)length), data.Slice(at, (int)bytes)));
            offsets.Add(at);
            at += (int)bytes;
        }
        return new(new ReadOnlyCollection<TerrainLightmapPage>(pages), offsets.ToArray(), data, at, data.Length);
    }

    /// <summary>
    /// Writes the tail back out with the given pages' texels replaced.
    /// </summary>
    public byte[] Write(IReadOnlyDictionary<int, byte[]> replaced)
    {
        ArgumentNullException.ThrowIfNull(replaced);

        // The copy covers the whole tail, including any unread bytes after the walk stopped, so
        // those bytes are written back unchanged.
        var output = _data.ToArray();
        foreach (var (find, texels) in replaced)
        {
            // The uint casts reject negative indices and out-of-range ones in one comparison. Only
            // occupied pages of the same size can be replaced.
            if ((uint)find >= (uint)Pages.Count || Pages[find].IsEmpty || texels.Length != Pages[find].Texels.Length)
                throw new ArgumentException(
                    $"Page {find} cannot take {texels.Length} texels.", nameof(replaced));
            // A replacement overwrites texels in place and never changes a frame's length word.
            texels.CopyTo(output.AsSpan(_offsets[find]));
        }
        return output;
    }

    /// <inheritdoc />
    public override string ToString() =>
        $"terrain lightmaps: {Pages.Count} page(s), {OccupiedCount} occupied, {BytesConsumed} of {Length} bytes";
}
