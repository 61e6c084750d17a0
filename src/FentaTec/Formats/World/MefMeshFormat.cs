namespace FentaTec.Formats.World;

/// <summary>
/// The vertex encoding a particle's mesh block carries, decoded from the block's own preamble.
/// </summary>
public enum MefMeshFormat
{
    /// <summary>The standard 32-byte plain vertex.</summary>
    Diffuse,

    /// <summary>The 48-byte skinned vertex; no GL2 particle mesh carries one, only SEMEF does.</summary>
    Skinned,

    /// <summary>The 40-byte vertex with a packed BGRA colour and a lightmap coordinate.</summary>
    Lightmapped = 3
}
