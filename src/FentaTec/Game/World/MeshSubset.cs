namespace FentaTec.Game.World;

// One contiguous index run sharing a material slot and a lightmap page.
// MaterialSlot 0xFFFF marks a run without a material.
public readonly record struct MeshSubset(int IndexOffset, int IndexCount, int MaterialSlot, int LightmapPage,
    int SkinIndexCount = 0, SubsetBlend Blend = SubsetBlend.Opaque)
{
    /// <summary>
    /// 0xFFFF marks a run with no material, so only that exact value counts; any other slot, even
    /// one past the table, reports true.
    /// </summary>
    public bool HasMaterial => MaterialSlot != 0xFFFF;

    // Indices only; the vertex buffer is shared by the whole object.
    public int TriangleCount => IndexCount / 3;

    // Short form: the index range and the material slot.
    public override string ToString() => $"[{IndexOffset}..{IndexOffset + IndexCount}) slot={MaterialSlot}";
}
