using System;

namespace FentaTec.Rendering.Rhi;

/// <summary>Width, height, and layer count of a texture region.</summary>
public readonly record struct RhiExtent3D(int Width, int Height, int DepthOrArrayLayers = 1);

/// <summary>Spatial offset within a texture region.</summary>
public readonly record struct RhiOrigin3D(int X = 0, int Y = 0, int Z = 0);

/// <summary>Identifies a single mip level region within a texture.</summary>
public readonly record struct RhiTextureRegion(
    IRhiTexture Texture,
    int MipLevel = 0,
    RhiOrigin3D Origin = default);

/// <summary>
/// Source/destination descriptor for <see cref="IRhiCommandEncoder.CopyBufferToTexture"/> and
/// <see cref="IRhiCommandEncoder.CopyTextureToBuffer"/>.
/// The caller is responsible for aligning rows to <see cref="RequiredRowAlignment"/>.
/// </summary>
/// <param name="Buffer">Staging buffer.</param>
/// <param name="Offset">Byte offset into the buffer.</param>
/// <param name="BytesPerRow">Bytes per row of texels; must be a multiple of <see cref="RequiredRowAlignment"/>.</param>
/// <param name="RowsPerImage">Rows per layer. Pass 0 to default to the texture height.</param>
public readonly record struct RhiBufferTextureCopy(
    IRhiBuffer Buffer,
    ulong Offset,
    int BytesPerRow,
    int RowsPerImage = 0)
{
    /// <summary>WebGPU-required row alignment in bytes. Rows are padded up to this before upload.</summary>
    public const int RequiredRowAlignment = 256;

    /// <summary>Rounds <paramref name="bytesPerRow"/> up to the nearest <see cref="RequiredRowAlignment"/>.</summary>
    public static int AlignRow(int bytesPerRow) =>
        ((bytesPerRow + RequiredRowAlignment - 1) / RequiredRowAlignment) * RequiredRowAlignment;
}
