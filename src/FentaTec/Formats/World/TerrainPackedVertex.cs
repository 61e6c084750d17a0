namespace FentaTec.Formats.World;

/// <summary>
/// One packed terrain vertex: three six-bit biased coordinates, a morph source and two axes.
/// </summary>
public readonly record struct TerrainPackedVertex(uint Packed)
{
    /// <summary>The bias subtracted from each six-bit coordinate.</summary>
    public const int UnitsPerExtent = 24;

    /// <summary>The X coordinate, bits 26 to 31.</summary>
    public int X => (int)(Packed >> 26 & 0x3F) - UnitsPerExtent;

    /// <summary>The Y coordinate, bits 20 to 25.</summary>
    public int Y => (int)(Packed >> 20 & 0x3F) - UnitsPerExtent;

    /// <summary>The Z coordinate, bits 14 to 19.</summary>
    public int Z => (int)(Packed >> 14 & 0x3F) - UnitsPerExtent;

    /// <summary>The morph source, bits 0 to 5.</summary>
    public int MorphSource => (int)(Packed & 0x3F);

    /// <summary>The base axis, bits 6 and 7.</summary>
    public int BaseAxis => (int)(Packed >> 6 & 3);

    /// <summary>The detail axis, bits 8 and 9.</summary>
    public int DetailAxis => (int)(Packed >> 8 & 3);
}
