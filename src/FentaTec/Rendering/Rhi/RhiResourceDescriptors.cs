/*
 * Immutable value-type descriptors that bundle creation parameters for buffers, textures, samplers
 * and tagged textures; as record structs they compare by field values, and trailing optional
 * parameters supply defaults so callers set only what differs.
 */
namespace FentaTec.Rendering.Rhi;

public readonly record struct RhiBufferDescriptor(ulong SizeInBytes, RhiBufferUsage Usage, string Label = "");

/// <summary>
/// Width, Height, Format and Usage are required; the defaults describe a single-layer, single-mip,
/// non-multisampled 2D texture.
/// </summary>
public readonly record struct RhiTextureDescriptor(
    int Width,
    int Height,
    RhiTextureFormat Format,
    RhiTextureUsage Usage,
    int DepthOrArrayLayers = 1,
    int MipLevelCount = 1,
    int SampleCount = 1,
    RhiTextureViewDimension Dimension = RhiTextureViewDimension.Texture2D,
    string Label = "");

/// <summary>
/// MipLodBias follows Label, so a positional call that sets the bias must also pass a label.
/// </summary>
public readonly record struct RhiSamplerDescriptor(
    RhiFilter MinFilter = RhiFilter.Linear,
    RhiFilter MagFilter = RhiFilter.Linear,
    RhiFilter MipFilter = RhiFilter.Linear,
    RhiAddressMode AddressU = RhiAddressMode.ClampToEdge,
    RhiAddressMode AddressV = RhiAddressMode.ClampToEdge,
    RhiAddressMode AddressW = RhiAddressMode.ClampToEdge,
    int MaxAnisotropy = 1,
    RhiCompare? Compare = null,
    float LodMin = 0.0f,
    float LodMax = 1000.0f,
    string Label = "",
    float MipLodBias = 0.0f);

public readonly record struct RhiStreamlineTag(
    RhiStreamlineBuffer Buffer,
    IRhiTexture Texture,
    RhiStreamlineLifecycle Lifecycle,
    int Width = 0,
    int Height = 0);
