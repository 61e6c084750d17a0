using System;
using System.Buffers.Binary;

namespace FentaTec.Formats.World;

/// <summary>
/// One decoded lightmap page, ready to become a texture. An empty page, one of size zero,
/// says that the file carries none.
/// </summary>
public readonly record struct TerrainLightmapPage(int Size, ReadOnlyMemory<byte> Texels)
{
    /// <summary>
    /// Only a zero size marks the page as empty; the texels are not consulted.
    /// </summary>
    public bool IsEmpty => Size == 0;
}
