namespace FentaTec.Rendering.Rhi;

/// <summary>
/// A single color attachment for an <see cref="IRhiRenderPassEncoder"/>.
/// </summary>
/// <param name="View">The texture view rendered into.</param>
/// <param name="Load">What to do with the existing contents at pass start.</param>
/// <param name="Store">What to do with the resulting contents at pass end.</param>
/// <param name="ClearValue">
/// The clear color, used only when <see cref="Load"/> is <see cref="RhiLoadOp.Clear"/>.
/// Defaults to opaque black.
/// </param>
/// <param name="ResolveTarget">
/// Optional multisample resolve target. Only legal when <see cref="View"/> is a multisampled view
/// and <see cref="Store"/> is <see cref="RhiStoreOp.Store"/>.
/// </param>
public readonly record struct RhiColorAttachment(
    IRhiTextureView View,
    RhiLoadOp Load = RhiLoadOp.Clear,
    RhiStoreOp Store = RhiStoreOp.Store,
    RhiClearColor ClearValue = default,
    IRhiTextureView? ResolveTarget = null);
