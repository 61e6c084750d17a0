namespace FentaTec.Rendering.Rhi;

/// <summary>
/// Describes a view onto a texture.
/// </summary>
/// <remarks>
/// Zero-valued mip/layer counts mean "all remaining": <c>MipLevelCount == 0</c> resolves to
/// <c>texture.MipLevelCount - BaseMipLevel</c>, likewise <c>ArrayLayerCount == 0</c> to
/// <c>texture.ArrayLayerCount - BaseArrayLayer</c>.
/// </remarks>
/// <param name="Format">
/// Reinterpreted format for the view. Must be format-compatible with the texture's format;
/// Undefined means "same as the texture" (typical). Not all backends support real format
/// reinterpretation (WebGPU allows a short list of view formats).
/// </param>
/// <param name="BaseMipLevel">First mip level the view covers.</param>
/// <param name="MipLevelCount">
/// Number of mip levels the view covers. 0 = all remaining
/// (<c>texture.MipLevelCount - BaseMipLevel</c>).
/// </param>
/// <param name="BaseArrayLayer">First array layer the view covers.</param>
/// <param name="ArrayLayerCount">
/// Number of array layers the view covers. 0 = all remaining
/// (<c>texture.ArrayLayerCount - BaseArrayLayer</c>).
/// </param>
/// <param name="Dimension">Dimensionality/arrayness of the view.</param>
/// <param name="Label">Optional debug label.</param>
public readonly record struct RhiTextureViewDescriptor(
    RhiTextureFormat Format = RhiTextureFormat.Undefined,
    int BaseMipLevel = 0,
    int MipLevelCount = 0,
    int BaseArrayLayer = 0,
    int ArrayLayerCount = 0,
    RhiTextureViewDimension Dimension = RhiTextureViewDimension.Texture2D,
    string Label = "");
