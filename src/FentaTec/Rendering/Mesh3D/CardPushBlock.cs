using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering.Mesh3D;

/// <summary>
/// The push block of a card draw: the model-view-projection matrix in column-major order, twelve
/// cleared floats, then the material's roughness, metallic and emissive values.
/// </summary>
public static class CardPushBlock
{
    /// <summary>
    /// Sixteen matrix floats, twelve cleared, then four material floats: 32 in all.
    /// </summary>
    public const int Floats = 32;
    public const int MaterialOffset = 28;

    public static void Write(Span<float> block, in Matrix4f modelViewProjection, in SurfaceMaterial material)
    {
        if (block.Length != Floats) throw new ArgumentException($"The card block is {Floats} floats, not {block.Length}.", nameof(block));

        // Slots 0 to 15 hold the matrix.
        modelViewProjection.CopyColumnMajorTo(block[..16]);
        // Slots 16 to 27 are zeroed on every write so no earlier draw's values remain.
        block[16..28].Clear();
        block[MaterialOffset] = material.Roughness;
        block[29] = material.Metallic;
        block[30] = material.Emissive;
        // Slot 31 is cleared padding after roughness, metallic and emissive.
        block[31] = 0f;
    }
}
