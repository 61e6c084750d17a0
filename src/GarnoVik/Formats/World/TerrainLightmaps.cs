using System.Buffers.Binary;

namespace GarnoVik.Formats.World;

/// <summary>
/// The lightmap section of <c>TERRAIN.DAT</c>: a sequence of lightmap pages,
/// each one present whenever at least four bytes remain.
/// </summary>
/// <remarks>
/// <para>Seen only in <c>WRLSK.EXE</c>.</para>
/// </remarks>
public sealed class TerrainLightmaps
{
    private TerrainLightmaps(IReadOnlyList<TerrainLightmapPage> pages,
        int consumed, int length)
    {
        Pages = pages;
        BytesConsumed = consumed;
        Length = length;
    }

    /// <summary>The pages read, in order; use <see cref="TerrainLightmapPage.IsEmpty"/> for a size-0 record.</summary>
    public IReadOnlyList<TerrainLightmapPage> Pages { get; }
    /// <summary>How many bytes the pages read consume.</summary>
    public int BytesConsumed { get; }
    /// <summary>How many bytes the section held.</summary>
    public int Length { get; }
    /// <summary>True when the pages consume the section exactly.</summary>
    public bool IsExact => BytesConsumed == Length;

    /// <summary>How many of the pages are occupied.</summary>
    public int OccupiedCount
    {
        get
        {
            int count = 0;
            foreach (var page in Pages)
            {
                if (!page.IsEmpty)
                {
                    count++;
                }
            }
            return count;
        }
    }

    /// <summary>
    /// Reads consecutive lightmap pages until fewer than four bytes remain, or
    /// until a page's declared extent would overrun the data.
    /// </summary>
    public static TerrainLightmaps Read(ReadOnlyMemory<byte> data)
    {
        var pages = new List<TerrainLightmapPage>();
        int offset = 0;
        // Each page starts with a four-byte size, so fewer than four remaining bytes ends the
        // read.
        while (data.Length - offset >= 4)
        {
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(data.Span[offset..]);
            offset += 4;
            if (size == 0)
            {
                // A size of 0 adds an empty page and consumes only its size word.
                pages.Add(new());
                continue;
            }
            // A size above 65535 stops the read with its size word counted as consumed.
            if (size > 65535)
            {
                break;
            }
            // Computed in long because a 65535 square is near 4.3 billion, past int range.
            long texels = (long)size * size;
            if (texels > data.Length - offset)
            {
                // An overrunning page gives back its size word, so BytesConsumed ends at the last
                // whole page.
                offset -= 4;
                break;
            }
            pages.Add(new((int)size, data.Slice(offset, (int)texels)));
            // Texels is known to fit in the remaining data here, so the int cast and the addition
            // cannot overflow.
            offset += (int)texels;
        }
        return new(new System.Collections.ObjectModel.ReadOnlyCollection<TerrainLightmapPage>(pages),
            offset, data.Length);
    }

    /// <inheritdoc/>
    public override string ToString() =>
        $"terrain lightmaps: {Pages.Count} page(s), {OccupiedCount} occupied, {BytesConsumed} of {Length} bytes";
}

/// <summary>One page of lightmap texels, <see cref="Size"/> on a side.</summary>
public readonly record struct TerrainLightmapPage(int Size, ReadOnlyMemory<byte> Texels)
{
    /// <summary>True when Size is 0.</summary>
    public bool IsEmpty => Size == 0;

    /// <inheritdoc/>
    public override string ToString() =>
        $"TerrainLightmapPage {{ Size = {Size}, Texels = {Texels}, IsEmpty = {IsEmpty} }}";
}
