using System.Buffers.Binary;
using FentaTec.Core.Numerics;

namespace FentaTec.Formats.World;

/// <summary>
/// One decompressed vertex: position, normal and at most two texture coordinate pairs.
/// </summary>
public readonly struct MefVertex
{
    /// <summary>Stride of a diffuse-only vertex.</summary>
    public const int DiffuseStride = 32;

    /// <summary>Stride of a lightmapped vertex.</summary>
    public const int LightmappedStride = DiffuseStride + (2 * sizeof(float));

    /// <summary>Initializes a vertex.</summary>
    public MefVertex(
        Vector3f position,
        Vector3f normal,
        float diffuseU,
        float diffuseV,
        float lightmapU,
        float lightmapV)
    {
        // The lightmap coordinates are set for every vertex; a diffuse-only vertex holds whatever
        // values it was given.
        Position  = position;
        Normal    = normal;
        DiffuseU  = diffuseU;
        DiffuseV  = diffuseV;
        LightmapU = lightmapU;
        LightmapV = lightmapV;
    }

    /// <summary>The vertex position.</summary>
    public Vector3f Position { get; }

    /// <summary>The surface normal.</summary>
    public Vector3f Normal { get; }

    /// <summary>The diffuse texture's horizontal coordinate.</summary>
    public float DiffuseU { get; }

    /// <summary>The diffuse texture's vertical coordinate.</summary>
    public float DiffuseV { get; }

    /// <summary>The lightmap page's horizontal coordinate.</summary>
    public float LightmapU { get; }

    /// <summary>The lightmap page's vertical coordinate.</summary>
    public float LightmapV { get; }

    /// <summary>The stride of a format, in bytes.</summary>
    public static int StrideOf(MefMeshFormat format) =>
        format == MefMeshFormat.Diffuse ? DiffuseStride : LightmappedStride;

    /// <inheritdoc />
    public override string ToString() =>
        $"{Position} n={Normal} uv=({DiffuseU}, {DiffuseV})";
}
