namespace FentaTec.Rendering.Rhi;

/// <summary>
/// A depth attachment for an <see cref="IRhiRenderPassEncoder"/>.
/// </summary>
/// <param name="View">
/// The depth texture view rendered into. Its format must be a depth format.
/// </param>
/// <param name="DepthLoad">What to do with the existing depth contents at pass start.</param>
/// <param name="DepthStore">What to do with the resulting depth contents at pass end.</param>
/// <param name="DepthClearValue">
/// The clear depth value in [0,1], used only when <see cref="DepthLoad"/> is <see cref="RhiLoadOp.Clear"/>.
/// Conventionally 1.0 for a <c>Less</c> depth test, 0.0 for <c>Greater</c>.
/// </param>
/// <param name="DepthReadOnly">
/// When true, the depth buffer is bound but not written.
/// </param>
public readonly record struct RhiDepthAttachment(
    IRhiTextureView View,
    RhiLoadOp DepthLoad = RhiLoadOp.Clear,
    RhiStoreOp DepthStore = RhiStoreOp.Store,
    float DepthClearValue = 0f,
    bool DepthReadOnly = false);
